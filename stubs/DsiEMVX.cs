// Stand-in for Datacap's DSIEMVX ActiveX type library, which is not served here: the COM
// interface with the two members Gateway.Datacap calls. Mono has no COM, so nothing implements it.
namespace DSIEMVXLib
{
    public interface DsiEMVX
    {
        string GetDevicesInfo();
        string ProcessTransaction(string request);
    }
}
