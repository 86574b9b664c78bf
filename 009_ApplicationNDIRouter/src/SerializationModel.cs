using System.Collections.ObjectModel;

namespace Application.NDI.Router
{
    /// <summary>The saved layout (the main file and each preset file): the input, output and preset buttons.</summary>
    public class SerializationModel
    {
        public ObservableCollection<RouterInputModel> RouterInputModels { get; set; } = new ObservableCollection<RouterInputModel>();
        public ObservableCollection<RouterOutputModel> RouterOutputModels { get; set; } = new ObservableCollection<RouterOutputModel>();
        public ObservableCollection<RouterPresetModel> RouterPresetModels { get; set; } = new ObservableCollection<RouterPresetModel>();

        /// <summary>
        /// Lets go of this layout before another replaces it; with destroyRouting the outputs' routings are destroyed too
        /// (MainWindow passes false: it has parked them for the loaded outputs to take over).
        /// </summary>
        public void ResetAll(bool destroyRouting)
        {
            if (destroyRouting)
            {
                foreach (var routerOutputModel in RouterOutputModels)
                    routerOutputModel.DestroyRouting();
            }
            RouterInputModels = new ObservableCollection<RouterInputModel>();
            RouterOutputModels = new ObservableCollection<RouterOutputModel>();
            RouterPresetModels = new ObservableCollection<RouterPresetModel>();
        }
    }
}
