// Stand-in for Prism.Core's Prism.Commands.DelegateCommand and DelegateCommand<T> (Prism is not served by this machine's NuGet).
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Raised on the calling thread; Prism posts it to the captured synchronization context.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        bool ICommand.CanExecute(object parameter) => CanExecuteCore(parameter);
        void ICommand.Execute(object parameter) => ExecuteCore(parameter);

        protected abstract bool CanExecuteCore(object parameter);
        protected abstract void ExecuteCore(object parameter);

        /// <summary>Raises CanExecuteChanged whenever the observed property (() => Owner.Property) changes.</summary>
        protected void Observe(LambdaExpression propertyExpression)
        {
            if (propertyExpression.Body is not MemberExpression member) throw new ArgumentException("需要属性表达式", nameof(propertyExpression));
            // Only the last member is watched, on an owner read once; Prism follows nested paths.
            object owner = member.Expression is ConstantExpression c ? c.Value
                : Expression.Lambda(member.Expression).Compile().DynamicInvoke();
            if (owner is INotifyPropertyChanged npc)
                npc.PropertyChanged += (s, e) => { if (e.PropertyName == member.Member.Name) RaiseCanExecuteChanged(); };
        }
    }

    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            // Null here means always executable; Prism's two-argument constructor throws on a null
            // canExecute.
            _canExecute = canExecute ?? (() => true);
        }

        public bool CanExecute() => _canExecute();
        public void Execute() => _execute();

        public DelegateCommand ObservesProperty<T>(Expression<Func<T>> propertyExpression)
        {
            Observe(propertyExpression);
            return this;
        }

        protected override bool CanExecuteCore(object parameter) => CanExecute();
        protected override void ExecuteCore(object parameter) => Execute();
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _execute;

        public DelegateCommand(Action<T> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public void Execute(T parameter) => _execute(parameter);

        protected override bool CanExecuteCore(object parameter) => true;
        protected override void ExecuteCore(object parameter) => Execute((T)parameter);
    }
}
