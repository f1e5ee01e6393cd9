// Stand-in for Cinch's DataWrapper and SimpleRule, written from what InfusionServiceStatusWPF calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Cinch
{
    /// <summary>
    /// A rule on a property. The delegate gets the object the rule is added to and returns true
    /// when the rule is broken.
    /// </summary>
    public class SimpleRule
    {
        private readonly Func<object, bool> _isBroken;

        public SimpleRule(string propertyName, string description, Func<object, bool> isBroken)
        {
            PropertyName = propertyName;
            Description = description;
            _isBroken = isBroken;
        }

        public string PropertyName { get; private set; }

        public string Description { get; private set; }

        public bool IsBroken(object domainObject)
        {
            return _isBroken(domainObject);
        }
    }

    /// <summary>
    /// One editable value of a view model, with its rules. Rules are checked when asked, so a rule
    /// may read state that the parent sets after the value. A change of DataValue is also reported
    /// on the parent, under the parent's property that holds this wrapper.
    /// </summary>
    public class DataWrapper<T> : INotifyPropertyChanged, IDataErrorInfo
    {
        private static readonly PropertyChangedEventArgs _dataValueChangeArgs =
            ObservableHelper.CreateArgs<DataWrapper<T>>(x => x.DataValue);

        private readonly PropertyChangedEventArgs _parentPropertyChangeArgs;
        private readonly List<SimpleRule> _rules = new List<SimpleRule>();
        private T _dataValue;

        public DataWrapper(ViewModelBase parentViewModel, PropertyChangedEventArgs parentPropertyChangeArgs)
        {
            ParentViewModel = parentViewModel;
            _parentPropertyChangeArgs = parentPropertyChangeArgs;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ViewModelBase ParentViewModel { get; private set; }

        public T DataValue
        {
            get { return _dataValue; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_dataValue, value))
                    return;

                _dataValue = value;

                var handler = PropertyChanged;
                if (handler != null)
                    handler(this, _dataValueChangeArgs);
                ParentViewModel.NotifyPropertyChanged(_parentPropertyChangeArgs);
            }
        }

        public bool IsValid
        {
            get { return !_rules.Any(rule => rule.IsBroken(this)); }
        }

        public void AddRule(SimpleRule rule)
        {
            _rules.Add(rule);
        }

        /// <summary>
        /// The description of the first broken rule on the property, in the order the rules were
        /// added; empty when none is broken.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                SimpleRule broken = _rules.FirstOrDefault(rule => rule.PropertyName == columnName && rule.IsBroken(this));
                return broken == null ? string.Empty : broken.Description;
            }
        }

        public string Error
        {
            get { return this[_dataValueChangeArgs.PropertyName]; }
        }
    }
}
