/*
 * Numeric booking-action categories; Unbekannt is zero, the value any unset field of this type
 * holds.
 */
namespace RENBETIX.TService.BusinessLayer.Interface.Enums
{
    public enum BuchungAktionKategorieTSEnum
    {
        Unbekannt = 0,
        KommenGehen = 1,
        Pause = 2,
        Dienstgang = 3,
        Zusatzeingabe = 4,
        Projekt = 5,
        Wildcard = 6,
        Standard = 7,
        Sollarbeitszeit = 8,
    }
}
