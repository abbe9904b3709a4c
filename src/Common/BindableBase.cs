/*
 * Base for view models that raise PropertyChanged: derived setters pass their backing field to
 * SetProperty, which writes the value and notifies only when it really changes.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Galvenex.Bootstrapper.UX.Common
{
    /// <summary>
    /// 変更通知を持つビューモデルの基底クラス
    /// </summary>
    public class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 値が変わった時だけ設定して通知し、trueを返す
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses the static object.Equals, so two nulls or two equal values leave the field
            // untouched and raise nothing.
            if (Equals(field, value))
            {
                return false;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        /// <summary>
        /// プロパティ名を () => Property の形で受け取る版
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, Expression<Func<T>> property)
        {
            // The lambda body must be a member access such as () => Name, otherwise the cast
            // throws.
            return SetProperty(ref field, value, ((MemberExpression)property.Body).Member.Name);
        }
    }
}
