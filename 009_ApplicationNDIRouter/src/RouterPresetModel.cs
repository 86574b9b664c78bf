namespace Application.NDI.Router
{
    /// <summary>A preset button: stores and recalls the layout in its preset file (Utilities.GetPresetFilePath(Index)).</summary>
    public class RouterPresetModel : RouterBaseModel
    {
        public RouterPresetModel(int index) : base(index, $"Preset {index + 1}")
        {
        }
    }
}
