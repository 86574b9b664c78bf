namespace Application.NDI.Bridge.UI
{
    /// <summary>Sizes in pixels that WindowShell and DialogShell read through {EnumBinding}.</summary>
    public enum Constants
    {
        DialogTitleHeight = 32,
        WindowStatusBarHeight = 32,
    }
}
