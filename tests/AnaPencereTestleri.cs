/*
 * Loads the AnaPencere.xaml resource embedded in the assembly that holds Motor and checks the
 * window's width and height, then every x:Name in the table below. Each name must occur exactly
 * once among all elements of the document. Where a row gives a type, the element carrying the name
 * must have that local element name.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace DPIKalkan.Tests
{
    public class AnaPencereTestleri
    {
        [Fact]
        public void KodunAradigiHerAdBirKezVeBeklenenTurde()
        {
            XDocument x;
            using (Stream s = typeof(Motor).Assembly.GetManifestResourceStream("DPIKalkan.AnaPencere.xaml"))
                x = XDocument.Load(s);
            Assert.Equal("360", (string)x.Root.Attribute("Width"));
            Assert.Equal("520", (string)x.Root.Attribute("Height"));
            XNamespace xn = "http://schemas.microsoft.com/winfx/2006/xaml";
            // Her satır: Denetci'nin dönüştürdüğü tür (* her FrameworkElement) ve o türde aranan adlar.
            string[] beklenen =
            {
                "Button BtnAyarlar BtnKucult BtnKapat BtnGuc BtnTest BtnGuncelle",
                "TextBlock TxtDurum TxtAlt TxtVpn TxtYontem TxtBilgi TxtSurum",
                "RadioButton RbDiscord RbHerSey",
                "CheckBox ChkBaslangic ChkVpn ChkDns ChkGuncelle",
                "GradientStop ArkaRenk HalkaRenk1 HalkaRenk2",
                "SolidColorBrush NabizRenk",
                "Image Logo",
                "Hyperlink LnkGunluk",
                "StackPanel YontemPanel",
                "* Kok BaslikCubugu SayfaAna SayfaAyar Nabiz ModGosterge",
            };
            foreach (string[] satir in beklenen.Select(b => b.Split(' ')))
                foreach (string ad in satir.Skip(1))
                {
                    // Assert.Single fails on zero or on two matches, so a name that is renamed or
                    // duplicated in the XAML fails here; for example, two elements named BtnGuc
                    // would fail.
                    XElement e = Assert.Single(x.Descendants(), d => (string)d.Attribute(xn + "Name") == ad);
                    if (satir[0] != "*") Assert.Equal(satir[0], e.Name.LocalName);
                }
        }
    }
}
