using System.Resources;

namespace Gartetix.GartetixX.Localization
{
    /// <summary>
    /// The program's texts: resMan for messages, resManError for error messages.
    /// </summary>
    public static class ProLocalization
    {
        public static readonly ResourceManager resMan = new ResourceManager("Gartetix.GartetixX.Localization.ProLocalization", typeof(ProLocalization).Assembly);

        public static readonly ResourceManager resManError = new ResourceManager("Gartetix.GartetixX.Localization.ProLocalizationError", typeof(ProLocalization).Assembly);
    }
}
