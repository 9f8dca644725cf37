/*
 * Two enums hold the run states and the two modes, numbered from zero in declared order.
 */
namespace DPIKalkan
{
    public enum Durum
    {
        Kapali,      // kayıt kapalı
        Aktif,       // kayıt çalışıyor
        Duraklatildi,// geçici olarak durduruldu
        Hata
    }

    public enum Mod
    {
        Discord,
        HerSey
    }
}
