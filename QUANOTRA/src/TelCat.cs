/*
 * Declares the callback type that receives one TelCatEventArgs argument.
 */
namespace QUANOTRA
{
    public delegate void TelCatCallBack(TelCatEventArgs args);
}
