/*
 * Holds the app-settings key name for the Rebex licence key.
 */
using MitaVel;
using KSLogger;

namespace VelriNix
{
    class CopyConstants
    {
        internal static readonly string REBEX_KEY = "RebexLicenceKey";
    }
   
}
