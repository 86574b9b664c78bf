/*
 * Keeps the multicast settings and three observable lists that the editor binds to. Each added or
 * removed model goes to a list chosen by its runtime type and, for groups, by its GroupType.
 */
using System.Collections.ObjectModel;
using PrisaDex.NdiGroupEditor.Network;
using PrisaDex.NdiGroupEditor.Serialization;

namespace PrisaDex.NdiGroupEditor
{
    public class NdiGroupManager
    {
        #region Getters

        /// <summary>
        /// Gets the multicast details for the network.
        /// </summary>
        public MulticastModel MulticastData { get; }

        /// <summary>
        /// Gets the collection of group models for output.
        /// </summary>
        public ObservableCollection<GroupModel> OutputList { get; }

        /// <summary>
        /// Gets the collection of group models for receiving.
        /// </summary>
        public ObservableCollection<GroupModel> ReceiveList { get; }

        /// <summary>
        /// Gets the collection of network models.
        /// </summary>
        public ObservableCollection<NetworkModel> NetworkList { get; }

        #endregion

        #region Construct

        /// <summary>
        /// All four members are created once here and have no setters, so bindings to these
        /// collection instances stay valid for the manager's lifetime.
        /// </summary>
        public NdiGroupManager()
        {
            MulticastData = new();
            OutputList = new();
            ReceiveList = new();
            NetworkList = new();
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Any group whose GroupType is not OUTPUT is treated as a receive group; models of any
        /// other type fall through and are ignored.
        /// </summary>
        public void RemoveModel(BaseModel model)
        {
            if (model is GroupModel entry)
            {
                if (entry.GroupType == GroupSelection.OUTPUT)
                    OutputList.Remove(entry);
                else
                    ReceiveList.Remove(entry);
            }
            else if(model is NetworkModel network)
            {
                NetworkList.Remove(network);
            }
        }

        /// <summary>
        /// Uses the same routing as RemoveModel, so a group must keep its GroupType between add and
        /// remove to leave the list it was added to.
        /// </summary>
        public void AddModel(BaseModel model)
        {
            if (model is GroupModel entry)
            {
                if (entry.GroupType == GroupSelection.OUTPUT)
                    OutputList.Add(entry);
                else
                    ReceiveList.Add(entry);
            }
            else if (model is NetworkModel network)
            {
                NetworkList.Add(network);
            }
        }

        /// <summary>
        /// The new model takes the old one's position. The old model must be in the list: otherwise
        /// IndexOf gives -1 and Insert throws ArgumentOutOfRangeException.
        /// </summary>
        public void SwapNetworkModel(NetworkModel old, NetworkModel newm)
        {
            var index = NetworkList.IndexOf(old);
            NetworkList.Remove(old);
            NetworkList.Insert(index, newm);
        }

        #endregion
    }
}
