namespace Patcher.Properties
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
                    resourceMan = new global::System.Resources.ResourceManager("Patcher.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        private static global::System.Drawing.Bitmap Image(string name)
        {
            return (global::System.Drawing.Bitmap)ResourceManager.GetObject(name);
        }

        internal static global::System.Drawing.Bitmap bg { get { return Image("bg"); } }
        internal static global::System.Drawing.Bitmap bg_ { get { return Image("bg_"); } }
        internal static global::System.Drawing.Bitmap buttonPurple { get { return Image("buttonPurple"); } }
        internal static global::System.Drawing.Bitmap buttonPurpleClick { get { return Image("buttonPurpleClick"); } }
        internal static global::System.Drawing.Bitmap buttonPurpleHover { get { return Image("buttonPurpleHover"); } }
        internal static global::System.Drawing.Bitmap dl { get { return Image("dl"); } }
        internal static global::System.Drawing.Bitmap dlClick { get { return Image("dlClick"); } }
        internal static global::System.Drawing.Bitmap dlHover { get { return Image("dlHover"); } }
        internal static global::System.Drawing.Bitmap close { get { return Image("close"); } }
        internal static global::System.Drawing.Bitmap closeClick { get { return Image("closeClick"); } }
        internal static global::System.Drawing.Bitmap closeHover { get { return Image("closeHover"); } }
        internal static global::System.Drawing.Bitmap newsNormal { get { return Image("newsNormal"); } }
        internal static global::System.Drawing.Bitmap newsEvent { get { return Image("newsEvent"); } }
        internal static global::System.Drawing.Bitmap newsMaintenance { get { return Image("newsMaintenance"); } }
    }
}
