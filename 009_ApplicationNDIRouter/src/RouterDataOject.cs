namespace Application.NDI.Router
{
    /// <summary>
    /// The Copy Style clipboard payload: the copied button's model as JSON. Its string goes on the clipboard under the
    /// format Name (a custom object would need a binary formatter that .NET no longer has).
    /// </summary>
    public class RouterDataOject
    {
        public const string Name = "Application.NDI.Router.RouterStyleData";

        public string RouterStyleDataJsonString { get; set; }
    }
}
