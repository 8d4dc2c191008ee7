/*
 * Creates an instance of the framework's internal VirtualPath type from a string by calling its
 * public static CreateNonRelativeAllowNull method, so records that need that type can store it.
 */
using System;
using System.Reflection;
using System.Web.Compilation;

namespace Dorvatix.WebParts.Providers.Proxy
{
    internal sealed class VirtualPathProxy
    {
        private static Type _type = BuildManager.GetType("System.Web.VirtualPath", throwOnError: true);
        private object _virtualPath;

        public object ReflectedObject
        {
            get { return _virtualPath; }
        }

        public VirtualPathProxy(string virtualPath)
        {
            _virtualPath = _type.InvokeMember("CreateNonRelativeAllowNull", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, new object[] { virtualPath });
        }
    }
}
