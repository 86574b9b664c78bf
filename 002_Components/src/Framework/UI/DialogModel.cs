using System;
using System.Reflection;
using System.Windows;

namespace Framework.UI
{
    /// <summary>
    /// The data of a dialog. <see cref="OpenDialog"/> shows the view made for the model's type and hands back the model
    /// with the user's answer in <see cref="DialogResult"/>.
    /// </summary>
    public abstract class DialogModel : ICloneable
    {
        /// <summary>
        /// The answer of the dialog: true for OK, false for Cancel, null while it is not answered.
        /// </summary>
        public bool? DialogResult { get; set; }

        /// <summary>
        /// Creates a copy of the model; the dialog works on the copy.
        /// </summary>
        public abstract object Clone();

        /// <summary>
        /// Shows the view of the model modally over its owner and returns the shown copy of the model with DialogResult set.
        /// The view of a model is the Window, in the model's assembly, whose constructor takes that model type (or a base of it).
        /// </summary>
        public static DialogModel OpenDialog(DialogModel model, Window owner)
        {
            var shownModel = (DialogModel)model.Clone();
            var view = (Window)FindViewConstructor(shownModel.GetType()).Invoke(new object[] { shownModel });
            if (owner != null && owner.IsVisible)
            {
                view.Owner = owner;
                view.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            shownModel.DialogResult = view.ShowDialog();
            return shownModel;
        }

        private static ConstructorInfo FindViewConstructor(Type modelType)
        {
            for (var type = modelType; type != null && type != typeof(DialogModel); type = type.BaseType)
            {
                foreach (var candidate in type.Assembly.GetTypes())
                {
                    if (!typeof(Window).IsAssignableFrom(candidate) || candidate.IsAbstract)
                        continue;
                    var constructor = candidate.GetConstructor(new[] { type });
                    if (constructor != null)
                        return constructor;
                }
            }
            throw new InvalidOperationException("No dialog view takes a " + modelType.Name);
        }
    }
}
