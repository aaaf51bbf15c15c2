/*
 * Declares a callback signature that receives a single enabled-or-disabled flag.
 */
namespace Distributor.Communication
{
    public delegate void DisconnectionNoticeDelegate(bool isEnabled);
}
