namespace Application.NDI.Common
{
    /// <summary>Registered by NDIApplication with a new instance for each request.</summary>
    public interface ITransientService
    {
    }

    /// <summary>Registered by NDIApplication with one instance for the program.</summary>
    public interface ISingletonService
    {
    }

    /// <summary>A single instance that NDIApplication creates and initialises when the program starts.</summary>
    public interface IAutoInitSingletonService
    {
        void Init();
    }
}
