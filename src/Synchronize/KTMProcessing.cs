/*
 * Runs a periodic close-work-period pass: each timer tick opens the agas database and collects the
 * distinct TerminalIds whose PayLog rows match any of three pending conditions. For each of those
 * terminals it builds a request carrying that terminal's latest work period and hands it to
 * CMDCloseWorkPeriodRequest. A static flag taken with Interlocked guards the pass. Errors go to
 * the shared log queue, per terminal inside the loop or for the whole pass outside it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Common.Utilities;
using Newtonsoft.Json.Linq;
using ServerManager.Controller;

namespace ServerManager.Synchronize
{
    /// <summary>
    /// Every minutesRepeat minutes, the close-work-period processing for each terminal that still has work
    /// pending in PayLog. A tick that comes while a run is still going is skipped, so runs never overlap.
    /// </summary>
    public class KTMProcessing : IDisposable
    {
        /// <summary>
        /// Held in a field so the timer stays reachable; a System.Threading.Timer with no reference
        /// left can be collected and stop firing.
        /// </summary>
        readonly Timer timer;
        /// <summary>
        /// Static, so the guard is shared by every instance: two KTMProcessing objects never run
        /// passes at the same time either.
        /// </summary>
        static int running;

        public KTMProcessing(long minutesRepeat)
        {
            // The first pass comes one period after construction, not at once: minutesRepeat 5
            // means after 5 minutes, then every 5.
            TimeSpan period = TimeSpan.FromMinutes(minutesRepeat);
            timer = new Timer(Run, null, period, period);
        }

        public void Dispose()
        {
            timer.Dispose();
        }

        void Run(object state)
        {
            if (Interlocked.Exchange(ref running, 1) == 1)
                return;
            ADODB.Connection cn = null;
            try
            {
                DBUtils.OpenDBAgas(ref cn);
                ADODB.Recordset rs = new ADODB.Recordset { ActiveConnection = cn };
                rs.Open(@"SELECT DISTINCT TerminalId FROM PayLog WHERE TerminalId IS NOT NULL
                            AND (sendBRITETORStatus IN (-1, -101, -111)
                                OR (PumpTranType = 7 AND var2 IS NOT NULL AND COALESCE(i1, 0) <> 1)
                                OR (TrType = '411' AND EgasRef IS NULL))");
                List<string> terminals = new List<string>();
                for (; !rs.EOF; rs.MoveNext())
                    terminals.Add(rs.Fields[0].Value.ToString());
                foreach (string terminal in terminals)
                {
                    try
                    {
                        // The latest non-null posworkperiod by highest I; a terminal with none
                        // sends an empty workperiodid.
                        ADODB.Command cmd = new ADODB.Command { ActiveConnection = cn, CommandText = "SELECT TOP 1 posworkperiod FROM PayLog WHERE TerminalId = ? AND posworkperiod IS NOT NULL ORDER BY I DESC" };
                        object p = new object[] { terminal };
                        ADODB.Recordset last = cmd.Execute(out _, ref p);
                        JObject request = new JObject
                        {
                            ["posid"] = terminal,
                            ["workperiodid"] = last.EOF ? "" : last.Fields[0].Value.ToString(),
                            ["responseid"] = Guid.NewGuid().ToString("N")
                        };
                        new CMDCloseWorkPeriodRequest(request).CMDCloseWorkePeriodRequestHandl();
                    }
                    catch (Exception e)
                    {
                        SocketManager.threadWriteToFile.Enqueue(new ErrorLog("KTMProcessing", "Terminal " + terminal + ": " + e.ToString()));
                    }
                }
            }
            catch (Exception e)
            {
                SocketManager.threadWriteToFile.Enqueue(new ErrorLog("KTMProcessing", e.ToString()));
            }
            finally
            {
                DBUtils.CloseDB(ref cn);
                // Reset in finally so a pass that throws still lets later ticks run.
                running = 0;
            }
        }
    }
}
