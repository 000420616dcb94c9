namespace DalvaNex.Client.Helpers
{
    /// <summary>
    /// The map's SVG icons; Name is the manifest resource name SVGHelper loads.
    /// </summary>
    public sealed class SVGIcons
    {
        private SVGIcons(string file)
        {
            Name = "DalvaNex.Client.Resources.Icons." + file;
        }

        public string Name { get; }

        public static readonly SVGIcons Job = new SVGIcons("job.svg");
        public static readonly SVGIcons StartDepot = new SVGIcons("start_depot.svg");
        public static readonly SVGIcons EndDepot = new SVGIcons("end_depot.svg");
        public static readonly SVGIcons UnloadLocation = new SVGIcons("unload_location.svg");
        public static readonly SVGIcons Alert = new SVGIcons("alert.svg");
    }
}
