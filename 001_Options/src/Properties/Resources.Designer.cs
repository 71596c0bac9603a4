namespace Options.Properties
{
    /// <summary>
    /// Strongly typed access to the images in Resources.resx (blank placeholders).
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("Options.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        private static global::System.Drawing.Bitmap Image(string name)
        {
            return (global::System.Drawing.Bitmap)ResourceManager.GetObject(name);
        }

        internal static global::System.Drawing.Bitmap close { get { return Image("close"); } }
        internal static global::System.Drawing.Bitmap closeHover { get { return Image("closeHover"); } }
        internal static global::System.Drawing.Bitmap closeClick { get { return Image("closeClick"); } }
        internal static global::System.Drawing.Bitmap buttonPurple { get { return Image("buttonPurple"); } }
        internal static global::System.Drawing.Bitmap buttonPurpleHover { get { return Image("buttonPurpleHover"); } }
        internal static global::System.Drawing.Bitmap buttonPurpleClick { get { return Image("buttonPurpleClick"); } }
        internal static global::System.Drawing.Bitmap options { get { return Image("options"); } }
    }
}
