/*
 * Defines the hub controller models, and getter-only flags for which optional network links, hand
 * control and second focuser a hub offers.
 */
namespace Jalrobex.FocusLynx
{
    public enum Controllers
    {
        FocusLynx,
        LSI,
        ThirdLynx
    }

    public interface IHubFeatures
    {
        Controllers Controller { get; }
        bool SupportsWiFi { get; }
        bool SupportsEthernet { get; }
        bool HandController { get; }
        bool SupportsFocuser2 { get; }
    }
}
