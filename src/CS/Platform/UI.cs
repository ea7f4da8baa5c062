using CS.Platform.Systems.UI;

namespace CS.Platform
{
    public static class UI
    {
        /// <summary>
        /// Shows the platform's prompts, e.g. the storage retry questions; none are shown while
        /// it is null.
        /// </summary>
        public static IUIPopUpManager PopUpUI { get; set; }
    }
}
