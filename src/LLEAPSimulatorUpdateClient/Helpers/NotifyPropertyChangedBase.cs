/*
 * Base for view models that raise PropertyChanged by name, given either as a string or as a lambda
 * such as () => Title, whose property name is read from the expression tree.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace LLEAPSimulatorUpdateClient.Helpers
{
    public class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void NotifyPropertyChanged<T>(Expression<Func<T>> property)
        {
            string propertyName = GetPropertyName(property);
            NotifyPropertyChanged(propertyName);
        }

        public static string GetPropertyName<T>(Expression<Func<T>> property)
        {
            // The body is cast to MemberExpression, so a lambda that is not a member access throws
            // InvalidCastException; a field access passes the cast and then gets the
            // ArgumentException.
            if (!(((MemberExpression)property.Body).Member is PropertyInfo propertyInfo))
            {
                throw new ArgumentException("The lambda expression 'property' should point to a valid Property");
            }
            return propertyInfo.Name;
        }
    }
}
