using System;
using System.Reactive.Disposables;

namespace Application.NDI.Common
{
    /// <summary>Owns the subscriptions and objects that end with it.</summary>
    public interface ICompositDisposable : IDisposable
    {
        CompositeDisposable Disposables { get; }
    }

    /// <summary>A window or dialog over its view model.</summary>
    public interface IBaseView<T> : ICompositDisposable
    {
        T ViewModel { get; }
    }
}
