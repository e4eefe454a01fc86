using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace GalveTec.Runtime
{
    /// <summary>
    /// Information about updated method.
    /// </summary>
    public class UpdatedMethod
    {
        private readonly Func<object, object> _executeWithResult;
        private readonly Action<object> _execute;

        /// <summary>
        /// Type of the instance
        /// </summary>
        public Type Type { get; }

        /// <summary>
        /// Method body in XML format.
        /// </summary>
        public XElement MethodBodyXml { get; }

        /// <summary>
        /// Method identifier
        /// </summary>
        public string MethodIdentifier { get; }

        /// <summary>
        /// Live objects that the updated body is run against, in list order.
        /// </summary>
        public IReadOnlyList<object> Instances { get; }

        /// <summary>
        /// Creates a new <see cref="UpdatedMethod"/>
        /// </summary>
        /// <param name="type">Type of the instance</param>
        /// <param name="methodBodyXml">Method body in XML format.</param>
        /// <param name="methodIdentifier">Method identifier</param>
        /// <param name="executeWithResult">Method that returns the value of the method</param>
        /// <param name="execute">Method that executes the method</param>
        /// <param name="instances">List of instances</param>
        public UpdatedMethod(
            Type type,
            XElement methodBodyXml,
            string methodIdentifier,
            Func<object, object> executeWithResult,
            Action<object> execute,
            IReadOnlyList<object> instances)
        {
            Type = type;
            MethodBodyXml = methodBodyXml;
            MethodIdentifier = methodIdentifier;
            _executeWithResult = executeWithResult;
            _execute = execute;
            Instances = instances;
        }

        /// <summary>
        /// Executes the expression that was compiled to the initializer.
        /// </summary>
        public void ExecuteWithResult<TInstance, TResult>(Action<TInstance, TResult> initializer)
        {
            foreach (var instance in Instances)
            {
                // The casts throw InvalidCastException if an instance or a result does not match
                // TInstance or TResult.
                initializer((TInstance) instance, (TResult) _executeWithResult(instance));
            }
        }

        /// <summary>
        /// Executes the expression that was compiled to method body without return statement.
        /// </summary>
        public void ExecuteVoid()
        {
            foreach (var instance in Instances)
            {
                _execute(instance);
            }
        }
    }
}
