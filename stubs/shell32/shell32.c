/* Stand-in für die eine Funktion aus shell32.dll, die der Signaturassistent bei
 * --register aufruft: SHChangeNotify meldet der Windows-Shell geänderte
 * Dateizuordnungen. Außerhalb von Windows gibt es keine Shell, die das wissen
 * müsste; die Funktion tut daher nichts. Mono lädt sie als libshell32.so neben der .exe. */
void SHChangeNotify(unsigned int eventId, unsigned int flags, const void *item1, const void *item2)
{
    (void)eventId;
    (void)flags;
    (void)item1;
    (void)item2;
}
