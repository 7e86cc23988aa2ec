namespace selvotia
{
    using System.Runtime.InteropServices;
    /// <summary>
    /// The board's coclass interface: the COM class is used as this type and cast to _HIDmicro.
    /// </summary>
    [ComImport, Guid("FB148092-D314-4133-909D-842CDA2362D9")]
    public interface HIDmicro : _HIDmicro
    {
    }
}
