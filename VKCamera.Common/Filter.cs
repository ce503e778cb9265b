/*
 * Names the nineteen filters; FilterStage maps each to its effect and caches effects by numeric
 * value.
 */
namespace VKCamera.Common
{
    public enum Filter
    {
        Normal,
        Pro,
        Horus,
        Latona,
        Aurora,
        Liber,
        Zaria,
        Vesta,
        Fortuna,
        Nox,
        Veles,
        Minerva,
        Luna,
        Iris,
        Terra,
        Genius,
        Vesper,
        Mitra,
        Diana
    }
}
