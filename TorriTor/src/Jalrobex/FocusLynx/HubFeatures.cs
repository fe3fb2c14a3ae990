/*
 * Describes which features each hub model offers. The classic hub reports a second focuser, WiFi,
 * Ethernet and a hand controller, while LSI and ThirdLynx report a single focuser.
 */
using Jalrobex.Interfaces;

namespace Jalrobex.FocusLynx
{
    public class FocusLynxClassic : IHubFeatures
    {
        /// <summary>
        /// This property has no initializer, so Controller holds the Controllers enum's default
        /// value.
        /// </summary>
        public Controllers Controller { get; }

        public bool SupportsFocuser2
        {
            get
            {
                return true;
            }
        }
        public bool SupportsWiFi { get; } = true;
        public bool SupportsEthernet { get; } = true;
        public bool HandController { get; } = true;

        public FocusLynxClassic()
        {
        }

    }

    public class LSI : IHubFeatures
    {
        public Controllers Controller { get; } = Controllers.LSI;

        /// <summary>
        /// These are getter-only auto-properties without initializers, so all three are always
        /// false; ThirdLynx repeats the pattern.
        /// </summary>
        public bool SupportsWiFi { get; }
        public bool SupportsEthernet { get; }
        public bool HandController { get; }

        public bool SupportsFocuser2
        {
            get
            {
                return false;

            }
        }
    }

    public class ThirdLynx : IHubFeatures
    {

        public Controllers Controller { get; } = Controllers.ThirdLynx;

        public bool SupportsWiFi { get; }
        public bool SupportsEthernet { get; }
        public bool HandController { get; }

        public bool SupportsFocuser2
        {
            get
            {
                return false;
            }
        }
    }

}
