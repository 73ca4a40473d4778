using System.Reflection;

namespace ZALRELIN.Common
{
    public static class MyApp
    {
        /// <summary>The path of the running program, or of this library when it is hosted.</summary>
        public static string ExecutablePath
        {
            get { return (Assembly.GetEntryAssembly() ?? typeof(MyApp).Assembly).Location; }
        }
    }
}
