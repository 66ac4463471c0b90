using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Diagnostics;

namespace Fine.Proxima.GuiTest
{
    /// <summary>
    /// Base class for objects that need to be observed and bindable in WPF.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {

        /// <summary>
        /// With Conditional("DEBUG") the calls, including evaluation of their arguments, are
        /// removed from release builds. The name must be a public property that TypeDescriptor
        /// reports on this instance.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public virtual void VerifyPropertyName(string propertyName)
        {
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
            {
                string msg = "Invalid property name: " + propertyName;

                if (this.ThrowOnInvalidPropertyName)
                    throw new Exception(msg);
                else
                    Debug.Fail(msg);
            }
        }

        /// <summary>
        /// The setter is private and nothing sets it, so it stays false unless overridden, and a
        /// bad name brings up Debug.Fail instead of an exception.
        /// </summary>
        protected virtual Boolean ThrowOnInvalidPropertyName { get; private set; }

        /// <summary>
        /// Raised when a property on this object has a new value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Raises this object's PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The property that has a new value.</param>
        public virtual void RaisePropertyChanged(string propertyName)
        {
            // OnPropertyChanged verifies too, so in debug builds the name is checked twice.
            this.VerifyPropertyName(propertyName);
            this.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Raises this object's PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The property that has a new value.</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.VerifyPropertyName(propertyName);

            // Copying to a local means a handler removed on another thread between the null check
            // and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }
    }
}
