namespace PELRALIX.Client.Sdk.Models
{
    /// <summary>
    /// Lisans doğrulamasının sonucu.
    /// </summary>
    public enum PelralixLicenseStatus
    {
        Ok,
        Bulunamadi,
        Reddedildi,
        Cevrimdisi
    }
}
