using System.Diagnostics;
using System.IO;
using Xunit;

// Testler aynı veri klasörünü (DPIKALKAN_ONIZLEME=1) ve günlüğü paylaştığı için sırayla koşar.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DPIKalkan.Tests
{
    static class Yardimci
    {
        // Süreç adına bakan denetimler için sleep'in verilen adla bir kopyasını başlatır.
        public static Process AdliSurec(string ad)
        {
            string klasor = Path.Combine(Path.GetTempPath(), "dpikalkan-test-" + Path.GetRandomFileName());
            Directory.CreateDirectory(klasor);
            File.Copy("/bin/sleep", Path.Combine(klasor, ad));
            return Process.Start(Path.Combine(klasor, ad), "60");
        }
    }
}
