/*
 * Stand-in for the device sync library FieldFormsSync32.dll, built as
 * libFieldFormsSync32.so so Mono can resolve [DllImport("FieldFormsSync32.dll")]
 * on Linux.  GetStatus() returns 0 when the library is present but not loaded
 * and non-zero when it is loaded; this stand-in is loaded, so it returns 1.
 */
__attribute__((visibility("default"))) int GetStatus(void)
{
    return 1;
}
