/*
 * Base class for dialog windows whose view model comes from the application's service container
 * and is used as DataContext. The constructor wires the view model's commands: cancel sets
 * DialogCanceled and closes, submit closes, and drag moves the window. On Loaded the dialog's
 * content is moved into a DialogShell. On Closed the subscriptions and the view model are disposed
 * together. The OpenDialog helpers open a child dialog modally over this one and return its view
 * model.
 */
using Application.NDI.Common;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.DependencyInjection;
using System.Reactive;
 
namespace Application.NDI.Common
{
    #region BaseDialog
    public abstract class BaseDialog<T> : Window, IBaseView<T> where T : BaseDialogViewModel
    {
        #region Properties
        public T ViewModel { get { return this.DataContext as T; } }
        public CompositeDisposable Disposables
        {
            get
            {
                // The set is recreated once it has been disposed, so anything added afterwards is
                // not disposed on arrival.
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
        public BaseDialog()
        {
            DataContext = NDIApplication.Host.Services.GetService<T>();
            Disposables.Add(ViewModel);
            ViewModel.CancelDialog.Subscribe(x => { ViewModel.DialogCanceled = true; Close(); }).AddToDisposables(this);
            ViewModel.SubmitDialog.Subscribe(x => { Close(); }).AddToDisposables(this);
            ViewModel.Drag.Subscribe(x => { DragMove(); }).AddToDisposables(this);
            this.Closed += BaseDialog_Closed;
            this.Loaded += BaseDialog_Loaded;
        }

        protected R OpenDialog<Q, R>() where Q : BaseDialog<R> where R : BaseDialogViewModel
        {
            var win = NDIApplication.Host.Services.GetService<Q>();
            win.Owner = this;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // ShowDialog blocks until the child closes, so the returned view model already holds
            // its final values, including DialogCanceled.
            win.ShowDialog();

            return win.ViewModel;
        }

        protected R OpenDialog<Q, R>(IDataDefinition initialData) where Q : BaseDialog<R> where R : BaseDialogViewModel, IDataDefinition
        {
            var win = NDIApplication.Host.Services.GetService<Q>();
            if (initialData != null)
            {
                // The values are copied before the dialog is shown, so its bindings start from
                // them.
                initialData.CopyTo(win.ViewModel);
            }
            win.Owner = this;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            win.ShowDialog();

            return win.ViewModel;
        }

        private void BaseDialog_Loaded(object sender, RoutedEventArgs e)
        {
            dynamic control = Content;
            var temp = new DialogShell();
            // The content is detached from the window before it is added to the shell's grid,
            // because a WPF element can have only one parent. It goes in row 1 and spans two
            // columns.
            Content = temp;
            Grid.SetRow(control, 1);
            Grid.SetColumnSpan(control, 2);
            temp.MainGrid.Children.Add(control);
        }

        private void BaseDialog_Closed(object sender, EventArgs e)
        {
            Dispose();
        }

        public virtual void Dispose()
        {
            Disposables?.Dispose();
        }

        #endregion
    }
    #endregion
}
