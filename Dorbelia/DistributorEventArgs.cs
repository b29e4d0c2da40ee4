/*
 * Event arguments that carry one Model.Distributor instance to the handlers of an event.
 */
using System;

namespace Dorbelia
{
    public class DistributorEventArgs:EventArgs
    {
        public Model.Distributor distributor { get; set; }
    }
}
