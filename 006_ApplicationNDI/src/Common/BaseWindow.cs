/*
 * Base class for main windows whose view model is resolved from the service container and used as
 * DataContext. The constructor routes the view model's commands to window actions: close,
 * minimize, drag, and maximize or restore depending on the bool the command emits. Loaded wraps
 * the content in a WindowShell unless IgnoreBase is set. Closed disposes the subscriptions and the
 * view model, and can shut the application down. The dialog helpers show child windows without
 * blocking and return their view models at once, so callers read results later through those view
 * models.
 */
using Application.NDI.Common;
using Application.NDI.Common.Bindable;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.DependencyInjection;
using System.Reactive;
 
namespace Application.NDI.Common
{
    #region BaseWindow
    public abstract class BaseWindow<T> : Window, IBaseView<T> where T : BaseWindowViewModel
    {
        #region Properties
        public T ViewModel { get { return this.DataContext as T; } }
        public bool ShouldShutdownOnClose { get; set; }
        public bool IgnoreBase { get; set; }
        public CompositeDisposable Disposables 
        { 
            get 
            {
                // The set is recreated after disposal, so subscriptions added later are kept
                // instead of being disposed on arrival.
                if (m_disposables is null || m_disposables.IsDisposed)
                {
                    m_disposables = new CompositeDisposable();
                }
                return m_disposables;
            }
        }
        private CompositeDisposable m_disposables = new CompositeDisposable();
        #endregion

        #region Public Methods
        public BaseWindow()
        {
            DataContext = NDIApplication.Host.Services.GetService<T>();
            Disposables.Add(ViewModel);
            ViewModel.CloseWindow.Subscribe(x => Close()).AddToDisposables(this);
            ViewModel.MinimizeWindow.Subscribe(x => WindowState = WindowState.Minimized).AddToDisposables(this);
            ViewModel.Drag.Subscribe(x => DragMove()).AddToDisposables(this);
            ViewModel.MaximizeWindow.Subscribe(x =>
            {
                // true maximizes the window; false restores it to normal size.
                if (x)
                {
                    WindowState = WindowState.Maximized;
                }
                else
                {
                    WindowState = WindowState.Normal;
                }
            }).AddToDisposables(this);
            this.Closed += BaseWindow_Closed;
            this.Loaded += BaseWindow_Loaded;
        }

        protected R OpenDialog<Q, R>() where Q : BaseDialog<R> where R : BaseDialogViewModel
        {
            // GetService returns null when Q is not registered, so each dialog type must be
            // registered with the host.
            var win = NDIApplication.Host.Services.GetService<Q>();
            // Show does not block, so the view model is returned while the dialog is still open.
            // The dialog is then centred over this window: with Top 100, Height 600 and a dialog
            // Height 200, its Top becomes 100 + 300 - 100 = 300.
            win.Show();
            win.Top = Top + (Height / 2) - (win.Height/2);
            win.Left = Left + (Width / 2) - (win.Width/2);

            return win.ViewModel;
        }

        protected R OpenDialog<Q, R>(IDataDefinition initialData) where Q : BaseDialog<R> where R : BaseDialogViewModel, IDataDefinition
        {
            var win = NDIApplication.Host.Services.GetService<Q>();
            if (initialData != null)
            {
                initialData.CopyTo(win.ViewModel);
            }
            win.Show();
            win.Top = Top + (Height / 2) - (win.Height / 2);
            win.Left = Left + (Width / 2) - (win.Width / 2);

            return win.ViewModel;
        }

        protected R OpenDialogAndBind<Q, R>(ReactiveObject initialData) where Q : BaseDialog<R> where R : BaseDialogViewModel
        {
            var win = NDIApplication.Host.Services.GetService<Q>();
            if (initialData != null)
            {
                // Copies the current values first; the binding then carries the dialog's changes
                // back into initialData, and is disposed with the dialog.
                initialData.ReactiveCopy(win.ViewModel);
            }
            win.ViewModel.ReactiveBindOneWay(initialData, true).AddToDisposables(win);

            win.Show();
            win.Top = Top + (Height / 2) - (win.Height / 2);
            win.Left = Left + (Width / 2) - (win.Width / 2);

            return win.ViewModel;
        }

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // When this is set, the window keeps its own content without wrapping it.
            if (IgnoreBase) { return; }
            dynamic control = Content;
            var temp = new WindowShell();
            Content = temp;
            Grid.SetRow(control, 1);
            Grid.SetColumnSpan(control, 2);
            temp.MainGrid.Children.Add(control);
        }

        private void BaseWindow_Closed(object sender, EventArgs e)
        {
            Dispose();
            // This runs after Dispose, so the window's resources are released before the
            // application ends.
            if (ShouldShutdownOnClose)
            {
                System.Windows.Application.Current.Shutdown();
            }
        }

        public virtual void Dispose()
        {
            Disposables?.Dispose();
        }
        #endregion
    }
    #endregion
}
