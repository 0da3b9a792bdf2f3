/*
 * Lists licence states: not activated, activated, expired or invalid.
 */
namespace IxnoLor.Licensing
{
    internal enum ELicenceStatus
    {
        NotActivated ,
        Activated,
        Expired,
        Invalid,
    }
}
