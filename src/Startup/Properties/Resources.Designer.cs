namespace Startup.Properties
{
    using System.Drawing;
    using System.Resources;

    /// <summary>
    /// Typed access to Properties/Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Startup.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static Bitmap ecommerce
        {
            get { return (Bitmap)ResourceManager.GetObject("ecommerce"); }
        }

        internal static Bitmap professional
        {
            get { return (Bitmap)ResourceManager.GetObject("professional"); }
        }
    }
}
