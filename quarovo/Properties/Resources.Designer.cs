namespace quarovo.Properties
{
    /// <summary>
    /// Strongly-typed access to Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("quarovo.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// Default duckerResponse.xml.
        /// </summary>
        internal static string duckerResponse
        {
            get { return ResourceManager.GetString("duckerResponse"); }
        }

        /// <summary>
        /// Schema of duckerResponse.xml.
        /// </summary>
        internal static string duckerResponseXsd
        {
            get { return ResourceManager.GetString("duckerResponseXsd"); }
        }
    }
}
