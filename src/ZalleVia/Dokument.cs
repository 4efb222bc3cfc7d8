/*
 * Document status and processing-state enums with explicit integer values.
 */
namespace ZalleVia.Dokument;

public enum StatusDokumentu { Oferta = 0, Przyjeta = 1, Anulowana = 2, Wstrzymana = 3 }

public enum StanDokumentu { Przyjete = 0, Realizowane = 1, DoOdbioru = 2, DoWyjasnienia = 3, Zamkniete = 4 }
