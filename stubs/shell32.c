/* Stand-in for Windows' shell32 (outside code that does not exist here): the one export the browser's
   shell integration calls, SHChangeNotify, which tells Explorer that associations changed. Built as
   libshell32.so beside ArchiveBrowser.exe, where Mono resolves "shell32.dll"; there is no Explorer to tell. */
void SHChangeNotify(unsigned int eventId, unsigned int flags, const void *item1, const void *item2)
{
    (void)eventId; (void)flags; (void)item1; (void)item2;
}
