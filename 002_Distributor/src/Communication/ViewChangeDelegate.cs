/*
 * Declares a callback signature taking a sender object and ViewChangedArgs.
 */
namespace Distributor.Communication
{
    public delegate void ViewChangeDelegate(object sender, ViewChangedArgs args);
}
