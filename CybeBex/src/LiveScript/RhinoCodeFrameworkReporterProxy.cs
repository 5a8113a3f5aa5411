/*
 * Builds a transparent proxy for the given type whose every call does nothing and returns the
 * default of its return type.
 */
using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace CybeBex.LiveScript
{
    internal sealed class RhinoCodeFrameworkReporterProxy : RealProxy
    {
        private RhinoCodeFrameworkReporterProxy(Type interfaceType)
            : base(interfaceType)
        {
        }

        internal static object Create(Type interfaceType)
        {
            return new RhinoCodeFrameworkReporterProxy(interfaceType).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage message)
        {
            IMethodCallMessage callMessage = (IMethodCallMessage)message;
            MethodInfo method = (MethodInfo)callMessage.MethodBase;
            // For a value type such as int, Activator.CreateInstance yields 0, while void and
            // reference types get null.
            object returnValue = method.ReturnType == typeof(void)
                ? null
                : method.ReturnType.IsValueType
                    ? Activator.CreateInstance(method.ReturnType)
                    : null;

            // Passing a null argument list with a count of zero leaves any out or ref parameters
            // unset.
            return new ReturnMessage(returnValue, null, 0, callMessage.LogicalCallContext, callMessage);
        }
    }
}
