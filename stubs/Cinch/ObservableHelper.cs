// Stand-in for Cinch's ObservableHelper, written from what InfusionServiceStatusWPF calls.
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Cinch
{
    public static class ObservableHelper
    {
        /// <summary>
        /// The PropertyChangedEventArgs for the property that the expression reads. A value-type
        /// property (int, bool, an enum) arrives boxed, wrapped in a conversion to object.
        /// </summary>
        public static PropertyChangedEventArgs CreateArgs<T>(Expression<Func<T, object>> propertyExpression)
        {
            Expression body = propertyExpression.Body;
            var conversion = body as UnaryExpression;
            if (conversion != null)
                body = conversion.Operand;
            return new PropertyChangedEventArgs(((MemberExpression)body).Member.Name);
        }
    }
}
