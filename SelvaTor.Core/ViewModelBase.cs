using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace SelvaTor.Core
{
    /// <summary>
    /// Base of view models and of other objects that report property changes.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises the change of the property the expression reads: NotifyPropertyChanged(() => Name).
        /// </summary>
        protected void NotifyPropertyChanged<T>(Expression<Func<T>> property)
        {
            NotifyPropertyChanged(GetPropertyName(property));
        }

        internal static string GetPropertyName<T>(Expression<Func<T>> property)
        {
            var body = property.Body;
            if (body is UnaryExpression unary)
                body = unary.Operand;
            if (body is MemberExpression member)
                return member.Member.Name;
            throw new ArgumentException("The expression must read a property, as in () => Name.", nameof(property));
        }
    }

    /// <summary>
    /// A change that can be undone: <see cref="Execute"/> applies it, <see cref="Undo"/> takes it
    /// back. Modules publish it with ExecuteUndoableCommandEvent; the shell runs it and keeps it on
    /// its undo stack.
    /// </summary>
    public class UndoableCommand
    {
        private readonly Action _execute;
        private readonly Action _undo;

        public UndoableCommand(Action execute, Action undo)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _undo = undo ?? throw new ArgumentNullException(nameof(undo));
        }

        public void Execute()
        {
            _execute();
        }

        public void Undo()
        {
            _undo();
        }
    }

    /// <summary>
    /// The names of the shell's regions (used as Regions.X.ToString()). Several names reach the
    /// same pane of the shell.
    /// </summary>
    public enum Regions
    {
        Tools,
        PropertiesPane,
        Document,
        DocumentArea,
        BottomPane,
        DossierBottomArea,
        BottomRight,
        RightBottom,
        ResultsRegion,
        RESULTS_REGION,
        ManualValidationRegion,
        ManualValidationTreeRegion,
        PeptideViewRegion,
        MoleculeViewerConnections
    }
}
