/*
 * Models S2 objects as a shared base holding id, state-machine id, name and partition id, with a
 * node type that owns portals, inputs and outputs. Node keeps these children in three dictionaries
 * keyed by string, which start empty. Inputs and outputs carry a NodeId string that points back to
 * their node. Each child type, like Node, keeps its own State string, which starts as "" rather
 * than null.
 */
using System;
using System.Collections.Generic;

namespace ZALLENIX.S2API
{
    public class S2Object
    {
        public string _id;
        public string _stateMachineId;
        public string _name;

        public int partitionId;


        /// <summary>
        /// Only id and name are set here, so _stateMachineId stays null and partitionId stays 0
        /// until a caller assigns them.
        /// </summary>
        public S2Object(string id, string name)
        {
            _id = id;
            _name = name;
        }

    }



    public class Node : S2Object
    {
        private Dictionary<string, Portal> _portals = new Dictionary<string, Portal>();
        private Dictionary<string, Input> _inputs = new Dictionary<string, Input>();
        private Dictionary<string, Output> _outputs = new Dictionary<string, Output>();
        private String _state = "";

        /// <summary>
        /// The setter swaps in the caller's dictionary itself, so later changes made through either
        /// reference are seen by both.
        /// </summary>
        public Dictionary<string, Portal> Portals
        {
            get { return _portals; }
            set { _portals = value; }
        }

        public Dictionary<string, Input> Inputs
        {
            get { return _inputs; }
            set { _inputs = value; }
        }

        public Dictionary<string, Output> Outputs
        {
            get { return _outputs; }
            set { _outputs = value; }
        }

        /// <summary>
        /// Starts as an empty string, so a node whose state was never assigned reads as "" and not
        /// null.
        /// </summary>
        public string State
        {
            get { return _state; }
            set { _state = value; }
        }


        public Node(string id, string name) : base(id, name)
        {
        }
    }

    public class Portal : S2Object
    {
        private String _state = "";

        public string State
        {
            get { return _state; }
            set { _state = value; }
        }

        public Portal(string id, string name) : base(id, name)
        {
        }
    }

    public class Input: S2Object
    {
        private String _state = "";
        private String _nodeId = "";

        public string State
        {
            get { return _state; }
            set { _state = value; }
        }

        /// <summary>
        /// Starts as "" and is not set by the constructor, so a caller must assign it to link the
        /// input to its node.
        /// </summary>
        public string NodeId
        {
            get { return _nodeId; }
            set { _nodeId = value; }
        }

        public Input(string id, string name) : base(id, name)
        {
        }
    }

    public class Output : S2Object
    {
        private String _state = "";
        private String _nodeId = "";

        public string State
        {
            get { return _state; }
            set { _state = value; }
        }

        public string NodeId
        {
            get { return _nodeId; }
            set { _nodeId = value; }
        }

        public Output(string id, string name) : base(id, name)
        {
        }
    }
}
