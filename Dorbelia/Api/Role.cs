/*
 * User roles known to the session. ASP is obsolete, and UserRoles.MyRole maps it to the same name
 * as Distributor.
 */
using System;

namespace Dorbelia.Session
{
    public enum Role
    {
        Customer, Distributor,
        [Obsolete("Use Distributor instead-There seems no difference between ASP & Distributor in complaint flow")]
        ASP,
        SE, RSE,
        Regional_Service_Manager,
        Management,
        Team_Support,
        None, SuperAdmin, Principal, MKT, FOC, HO, BO, PE, PM, AE, Personnel, Consumer
    }
}
