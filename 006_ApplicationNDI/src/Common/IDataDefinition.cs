namespace Application.NDI.Common
{
    /// <summary>
    /// Marks data that is copied between models, view models and config sections: an interface deriving from this one
    /// names the properties that are copied (see CommonExtensions.CopyTo).
    /// </summary>
    public interface IDataDefinition
    {
        /// <summary>Called on the target once a copy has been made into it.</summary>
        void AfterCopy()
        {
        }
    }
}
