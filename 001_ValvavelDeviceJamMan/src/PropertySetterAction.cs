/*
 * Sets a named public instance property by reflection as an undoable command action. Execute packs
 * target, name and value into a PropertySetterArgs struct. ExecuteCore looks up the property,
 * skips unchanged values and returns a struct holding the old value, which UndoInternal writes
 * back. The name-to-property table is static per closed T and is rebuilt by each constructor.
 */
namespace Valvavel.Device.JamMan {

    #region REFERENCES

    using System;
    using System.Reflection;
    using System.Collections.Generic;
    using System.Linq;
    using Valvavel.WebApp.Framework;

    #endregion

    /// <summary>
    ///  Struct containing args to pass to Execute
    /// </summary>
    public struct PropertySetterArgs<T> {
        public T Object { get; set; }
        public string PropertyName { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// Executes the given property setter
    /// </summary>
    public class PropertySetterAction<T> : CommandAction {
        static Dictionary<string, PropertyInfo> _properties; // Using static as the type params don't change during the IUndo session

        public PropertySetterAction(Command command) {
            if (command == null) {
                throw new ArgumentNullException("command");
            }

            PropertyInfo[] properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // Keys are case-sensitive property names, so a lookup of "name" does not find a
            // property named "Name".
            _properties = properties.ToDictionary(prop => prop.Name);

            Command = command;
        }

        public override bool CanExecute => true;

        public void Execute(T targetObject, string propertyName, object value) {
            PropertySetterArgs<T> args = new PropertySetterArgs<T>() {
                Object = targetObject,
                PropertyName = propertyName,
                Value = value
            };
            Execute(args);
        }

        protected override object ExecuteCore(ref object args) {
            // The boxed args must be a PropertySetterArgs<T>; anything else throws
            // InvalidCastException here.
            PropertySetterArgs<T> propertySetterArgs = (PropertySetterArgs<T>)args;
            
            // An unknown name throws KeyNotFoundException before any getter or setter runs.
            PropertyInfo prop = _properties[propertySetterArgs.PropertyName];
            object oldValue = prop.GetValue(propertySetterArgs.Object, null);

            // Only if the value has changed
            if (object.Equals(oldValue, propertySetterArgs.Value)) {
                // object.Equals treats null and null as equal, and a boxed 5 as equal to another
                // boxed 5; then nothing is set and null is returned instead of an args struct.
                return null;
            }

            try {
                prop.SetValue(propertySetterArgs.Object, propertySetterArgs.Value, null);

            } catch (TargetInvocationException e) {
                // Reflection wraps exceptions thrown by the setter; rethrowing the inner one gives
                // callers the setter's own exception type.
                if (e.InnerException != null) {
                    throw e.InnerException;
                } else {
                    throw e;
                }
            }

            // Same target and name, but the previous value, so passing this to UndoInternal
            // restores it.
            return new PropertySetterArgs<T>() {
                Object = propertySetterArgs.Object,
                PropertyName = propertySetterArgs.PropertyName,
                Value = oldValue
            };
        }

        public override bool CanUndo(object stateMemento) => true;

        protected override void UndoInternal(object stateMemento) {
            PropertySetterArgs<T> propertySetterArgs = (PropertySetterArgs<T>)stateMemento;

            PropertyInfo prop = _properties[propertySetterArgs.PropertyName];
            prop.SetValue(propertySetterArgs.Object, propertySetterArgs.Value, null);
        }

    }
}
