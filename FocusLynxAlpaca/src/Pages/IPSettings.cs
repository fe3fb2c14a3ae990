namespace FocusLynx.Alpaca.Pages
{
    /// <summary>
    /// The values an IPConfig form hands to its Save callback; the addresses are text as typed.
    /// </summary>
    public class IPSettings
    {
        public string IPAddress { get; set; }
        public string Mask { get; set; }
        public string Gateway { get; set; }
        public bool DHCP { get; set; }
    }
}
