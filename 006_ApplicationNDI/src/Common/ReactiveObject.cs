/*
 * Base for reactive view models that, on construction, fills public IReactiveCommand properties by
 * reflection and keeps every command it creates in one CompositeDisposable that Dispose releases.
 * For each property, BindCommands assigns a no-op command, leaves it unset, or binds the method
 * named by its HandlerAttribute. Because this runs in the base constructor, the commands exist
 * before any derived constructor body runs.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Application.NDI.Common.Attributes;
using ReactiveUI;

namespace Application.NDI.Common
{
    public abstract class ReactiveObject : ReactiveUI.ReactiveObject, ICompositDisposable
    {

        private CompositeDisposable m_disposables = new CompositeDisposable();

        [JsonIgnore]
        public CompositeDisposable Disposables
        {
            get
            {
                // A disposed set is replaced, so commands added after Dispose go into a fresh,
                // live set and are not disposed at once.
                if (null != this.m_disposables && !m_disposables.IsDisposed) return this.m_disposables;
                this.m_disposables = new CompositeDisposable();
                return this.m_disposables;
            }
        }

        /// <summary>
        /// Shared no-op body for Unit commands that name no handler.
        /// </summary>
        private static readonly Action _voidAction = () => { };

        public ReactiveObject()
        {
            BindCommands();
        }

        private void BindCommands()
        {
            foreach (var prop in this
                .GetType()
                .GetProperties()
                .Where(x => typeof(IReactiveCommand).IsAssignableFrom(x.PropertyType))
                .Where(x => null == x.GetCustomAttribute<DoNotBindAttribute>()))
            {
                // True for ReactiveCommand<Unit, Unit>, and also when the type has no generic
                // arguments at all.
                var isUnit = prop.PropertyType.GetGenericArguments().All(x => x == typeof(Unit));

                // SingleOrDefault throws if a property carries more than one HandlerAttribute.
                var handlerAttrib = prop.GetCustomAttributes<HandlerAttribute>().SingleOrDefault();
                var methodName = handlerAttrib?.MethodName;

                if (string.IsNullOrEmpty(methodName) && isUnit)
                {
                    var toBind = ReactiveCommand.Create(_voidAction);
                    Disposables.Add(toBind);
                    prop.SetValue(this, toBind);
                    continue;
                }

                // A command with non-Unit types and no handler name stays unassigned.
                if (string.IsNullOrEmpty(methodName)) continue;

                // The search covers public, non-public, static, instance and inherited methods by
                // exact name.
                var methodsOnThisType = GetType()
                    .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.FlattenHierarchy)
                    .Where(x => x.Name.Equals(methodName));
                var geneticTypes = prop.PropertyType.GetGenericArguments();
                // Assumes two generic arguments, parameter then result, as in
                // ReactiveCommand<string, int>.
                var paramType = geneticTypes[0];
                var returnType = geneticTypes[1];

                // A match returns the result type (void or Task<Unit> also count for Unit, Task<T>
                // for T) and takes no parameter for Unit input, else exactly one of the input
                // type. ReactiveCommand<string, int> accepts int M(string) or Task<int> M(string);
                // two matches make SingleOrDefault throw.
                var method = methodsOnThisType
                    .Where(x =>
                        x.ReturnType == returnType ||
                        (x.ReturnType == typeof(void) && returnType == typeof(Unit)) ||
                        (x.ReturnType == typeof(Task<Unit>) && returnType == typeof(Unit)) ||
                        (x.ReturnType.IsGenericType && x.ReturnType.GetGenericTypeDefinition() == typeof(Task<>) && x.ReturnType.GetGenericArguments().FirstOrDefault() == returnType))
                    .Where(x =>
                        (paramType == typeof(Unit) && x.GetParameters().Count() == 0) ||
                        (paramType != typeof(Unit) && x.GetParameters().Count() == 1 && x.GetParameters()[0].ParameterType == paramType)).SingleOrDefault();
                if (null == method) throw new ArgumentOutOfRangeException(nameof(method));
                var async = method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>);
                var paraType = method.GetParameters().FirstOrDefault()?.ParameterType;

                Type type;
                // Async handlers become Func returning the Task, which CreateFromTask expects; only
                // a void handler becomes an Action, one returning Unit a Func.
                if (!async && method.ReturnType == typeof(void) && paraType is null) type = typeof(Action);
                else if (!async && method.ReturnType == typeof(void) && paraType is not null) type = typeof(Action<>).MakeGenericType(paraType);
                else if (!async && method.ReturnType == typeof(void)) type = typeof(Action<>).MakeGenericType();
                else if (paraType is null) type = typeof(Func<>).MakeGenericType(method.ReturnType);
                else type = typeof(Func<,>).MakeGenericType(paraType, method.ReturnType);

                // dynamic defers the choice of the Create or CreateFromTask overload to run time,
                // when the delegate's real type is known.
                dynamic lambda = method.CreateDelegate(type, this);

                var init = async
                    ? ReactiveCommand.CreateFromTask(lambda)
                    : ReactiveCommand.Create(lambda);
                Disposables.Add(init);
                prop.SetValue(this, init);
            }
        }

        public virtual void Dispose()
        {
            Disposables?.Dispose();
        }

        /// <summary>Raises a property change; PropertyChanged.Fody calls it from every woven setter.</summary>
        protected void OnPropertyChanged(string propertyName) => this.RaisePropertyChanged(propertyName);
    }
}
