/*
 * Event arguments that carry a view model, typed as plain object.
 */
using System;

namespace Distributor.Communication
{
    public class ViewChangedArgs : EventArgs
    {
        public object ViewModel { get; set; }
    }
}
