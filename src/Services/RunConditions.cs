using System;
using System.Linq;
using System.Runtime.InteropServices;
using CalreZo.Models;

namespace CalreZo.Services
{
    /// <summary>
    /// Conditions d'execution d'une tache planifiee.
    ///
    /// Une sauvegarde automatique peut ne pas etre souhaitable a tout moment : sur batterie
    /// (on draine l'autonomie d'un portable), ou sur une connexion limitee (tethering,
    /// partage passe par la 4G : pas de sauvegarde distante qui envoie plusieurs Go).
    ///
    /// Si elles ne sont pas remplies, PostponeReason renvoie la raison du report.
    /// </summary>
    public static class RunConditions
    {
        // CLSID de NetworkListManager, la source d'information Windows sur l'etat
        // du reseau et sur le cout de la connexion.
        private static readonly Guid NetworkListManagerClsid = new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

        /// <summary>
        /// La machine tourne-t-elle sur batterie ?
        ///
        /// Une machine fixe sans batterie reporte toujours "on est secteur" : on n'y
        /// diffère donc rien, on ne la bloque pas par erreur.
        /// </summary>
        public static bool OnBattery()
        {
            // The power status can throw. An unknown state counts as mains power, so nothing is
            // held back.
            try
            {
                return System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus
                       == System.Windows.Forms.PowerLineStatus.Offline;
            }
            catch (Exception ex)
            {
                Logger.Debug("[Conditions] Etat de la batterie inconnu : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Le cout de la connexion est-il plafonné (limité / payant)?
        ///
        /// On interroge NetworkListManager directement via COM et on teste les
        /// indicateurs de cout retournes par GetCost.
        ///
        /// Fail-safe vers "non" : en cas d'erreur, on n'empeche pas la sauvegarde de partir.
        /// </summary>
        public static bool IsMeteredConnection()
        {
            try
            {
                Type mgrType = Type.GetTypeFromCLSID(NetworkListManagerClsid);
                // No NetworkListManager class is registered. This is treated as unmetered, the
                // same as an error.
                if (mgrType == null) return false;

                object mgr = Activator.CreateInstance(mgrType);
                // The COM object is released on every path out of this block, including the early
                // return when the cast fails.
                try
                {
                    // A cast with as on a COM object asks it for the interface. Null means it is
                    // not supported, which reads as unmetered.
                    INetworkCostManager cm = mgr as INetworkCostManager;
                    if (cm == null) return false;

                    cm.GetCost(out uint cost, IntPtr.Zero);
                    const uint MeteredCostMask = 0x00050006;
                    // Any bit of the mask being set is enough to report a metered connection. A
                    // cost of 0 returns false.
                    return (cost & MeteredCostMask) != 0;
                }
                finally
                {
                    if (mgr != null)
                        Marshal.ReleaseComObject(mgr);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("[Conditions] Cout de la connexion inconnu : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// La raison pour laquelle cette tache devrait etre reportee maintenant,
        /// ou null si elle peut partir.
        ///
        /// Une seule raison a la fois : on previent l'utilisateur de ce qui bloque
        /// en premier, il relancera apres avoir leve l'obstacle.
        /// </summary>
        public static string PostponeReason(BackupTask task)
        {
            // Battery is checked first, so when both conditions hold only the power reason is
            // returned.
            if (task.RequireAcPower && OnBattery())
                return Loc.T("Schedule_WaitingForPower");

            // Seule la partie REMOTE est conditionnee, pas la sauvegarde locale :
            // refuser un disque USB parce qu'on est en 4G n'aurait aucun sens,
            // ca ne consomme pas de donnees.
            //
            // On ne reporte donc que si toutes les destinations actives sont distantes :
            // s'il reste une destination locale, la tache part.
            task.EnsureDestinations();
            // Disabled destinations are ignored. The Count > 0 test matters because All is true on
            // an empty list: without it, a task with no enabled destination would wait for the
            // network.
            var enabled = task.Destinations.Where(d => d.Enabled).ToList();
            // SkipRemoteNow comes last, so the COM query only runs when every enabled destination
            // is remote.
            if (enabled.Count > 0 && enabled.All(d => d.IsRemote) && SkipRemoteNow(task))
                return Loc.T("Schedule_WaitingForNetwork");
            return null;
        }

        /// <summary>Faut-il renoncer a la partie reseau (uploads) pour cette execution ?</summary>
        public static bool SkipRemoteNow(BackupTask task)
            => task.SkipRemoteOnMeteredConnection && IsMeteredConnection();

        /// <summary>
        /// For an IUnknown interface, the declaration order gives the vtable slots. All three
        /// methods must keep this order even though only GetCost is called.
        /// </summary>
        [ComImport]
        [Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface INetworkCostManager
        {
            void GetCost(out uint cost, IntPtr destIPAddr);
            void GetDataPlanStatus(IntPtr dataPlanStatus, IntPtr destIPAddr);
            void SetDestinationAddresses(uint length, IntPtr destIPAddrList, bool append);
        }
    }
}
