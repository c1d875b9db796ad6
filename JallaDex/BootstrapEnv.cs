namespace JallaDex
{
    /// <summary>
    /// Где лежит установленный продукт и какой загрузчик запускать.
    /// </summary>
    internal sealed class BootstrapEnv
    {
        public string LoaderDllPath { get; set; }
        public string RootDir { get; set; }
        /// <summary>
        /// Revit major version year, for example 2024. It also selects the loader folder.
        /// </summary>
        public int RevitYear { get; set; }
        /// <summary>
        /// Always "stable" in BootstrapApp.
        /// </summary>
        public string Channel { get; set; }
    }
}
