namespace Application.NDI.Bridge.Common.Data
{
    /// <summary>The connection data of a host, which can also check its IP settings.</summary>
    public interface IHostData : IConnectionData
    {
        bool VerifyIPSettings { get; set; }
    }
}
