/*
 * Runs one daily billing pass. It authenticates a service user, fetches the machine agents that
 * have configurations, and raises a daily-scan licence billing event for each, or only logs it in
 * a dry run. It counts agents and events per datacenter, logs the totals, and passes them to the
 * billing-triggers manager to email a summary unless this is a dry run. Any exception in the pass
 * is logged and ends the process with exit code 1. A single failing agent therefore stops the scan
 * before any summary is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dorrevio.Net.Billing;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.BillingTriggers;
using Dorrevio.Net.Managers.Security;
using Dorrevio.Net.Models;
using Dorrevio.Net.Models.Billing;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;

namespace Dorrevio.Service.BillingTriggers
{
    public class BillingTriggers
    {
        private IBillingTriggersManager mBillingTriggersManager;
        private IAuthenticationManager mAuthenticationManager;

        /// <summary>
        /// Both managers are kept for the life of the object: authentication is used by
        /// AuthenticateServiceUser and the summary manager at the end of RunScan.
        /// </summary>
        public BillingTriggers(IAuthenticationManager authMgr, IBillingTriggersManager billMgr)
        {
            mAuthenticationManager = authMgr;
            mBillingTriggersManager = billMgr;
        }

        /// <summary>
        /// A null billing date is passed unchanged to RaiseLicenseBillingEvent and formats as an
        /// empty string in the log lines.
        /// </summary>
        public void RunScan(DateTime? _billingDate = null, bool _dryRun = false)
        {
            using (new ScopeLog())
            {
                try
                {
                    // Authentication runs before any agent is fetched or billed.
                    DorrevioUtil.RetryOnException(AuthenticateServiceUser);

                    DorrevioLog.Info("Scanning configured agents");
                    // The agent fetch goes through the retry helper; agents.Count below is the
                    // total used in each progress counter.
                    var agents = DorrevioUtil.Retry(AgentManager.GetMachineAgentsWithConfigurations);
                    var agentTotals = new Dictionary<string, int>();
                    var eventTotals = new Dictionary<string, int>();
                    int agentCnt = 0;
                    foreach (var agent in agents)
                    {
                        // The first agent seen in a datacenter seeds both dictionaries with 0
                        // together. This keeps their key sets identical, which
                        // NotifyConfiguredAgentCount relies on when it indexes eventTotals.
                        if (!agentTotals.ContainsKey(agent.Datacenter))
                        {
                            agentTotals.Add(agent.Datacenter, 0);
                            eventTotals.Add(agent.Datacenter, 0);
                        }
                        agentTotals[agent.Datacenter]++;
                        try
                        {
                            agentCnt++;
                            // For the 3rd of 40 agents this gives "(3/40)".
                            string counter = $"({agentCnt}/{agents.Count})";
                            string brief = $"billing account {agent.CloudAccountId} " +
                                           $"for agent {agent.ID} on {_billingDate:yyyy-MM-dd}";
                            if (_dryRun)
                            {
                                DorrevioLog.Info($"{counter} (not) {brief} (dry run)");
                            }
                            else
                            {
                                DorrevioLog.Info($"{counter} {brief}");
                                // Only this call queues anything; a dry run skips it but still
                                // logs the brief.
                                BillingManager.RaiseLicenseBillingEvent(agent, BillingEventTriggers.DailyScan, _billingDate);
                            }
                            // Reached in both modes, so a dry run counts the events that would
                            // have been queued. The increment comes after the billing call, so an
                            // agent whose call throws is counted in agentTotals but not in
                            // eventTotals.
                            ++eventTotals[agent.Datacenter];
                        }
                        catch (Exception e)
                        {
                            DorrevioException.LogException("Billing Triggers | Licensing Event Error",
                                ERROR_CODE.SERVICE_OPERATION_ERROR, ERROR_SEVERITY.HIGH, e);
                            // Rethrowing sends the failure to the outer catch, which ends the
                            // process and skips the remaining agents and the summary.
                            throw;
                        }
                    }
                    DorrevioLog.Info(
                        $"Totals: {eventTotals.Sum(x => x.Value)} events " +
                        $"over {agentTotals.Sum(x => x.Value)} agents " +
                        $"in {agentTotals.Count} datacenters " +
                        $"({string.Join(", ", agentTotals.Keys)})"
                        );
                    if (_dryRun)
                    {
                        DorrevioLog.Info("(not) emailing billing summary to ops (dry run)");
                    }
                    else
                    {
                        DorrevioLog.Info("Emailing billing summary to ops");
                        mBillingTriggersManager.NotifyConfiguredAgentCount(agentTotals, eventTotals);
                    }
                }
                catch (Exception e)
                {
                    DorrevioLog.Exception("Billing Triggers | Daily Agent Scan Error",
                        ERROR_CODE.SERVICE_OPERATION_ERROR, ERROR_SEVERITY.HIGH,
                        e);
                    // Ends the whole process with exit code 1 rather than returning to Main.
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Credentials are read from AppSetting, not the YAML file, under the
        /// keys (BillingTriggers_Username, BillingTriggers_Password).
        /// </summary>
        private void AuthenticateServiceUser()
        {
            using (new ScopeLog())
            {
                // Credentials are read from AppSetting.
                DorrevioLog.Debug("Authenticating BillingTriggers user...");

                try
                {
                    var ac = new AppUserCredentials
                    {
                        Username = AppSetting.Settings[WEBSITE_SETTING.BillingTriggers_Username.ToString()],
                        Password = AppSetting.Settings[WEBSITE_SETTING.BillingTriggers_Password.ToString()]
                    };

                    var ltData = mAuthenticationManager.Authenticate(ac);

                    // A failed authentication is only logged and does not throw, so RunScan goes
                    // on to fetch and bill agents.
                    if (ltData.IsAuthenticated)
                    {
                        DorrevioLog.Debug("BillingTriggers user successfully authenticated.");
                    }
                    else
                    {
                        DorrevioLog.Error("Unable to authenticate BillingTriggers user.");
                    }
                }
                catch (Exception e)
                {
                    DorrevioException.LogException("Billing Triggers | Authentication Error",
                        ERROR_CODE.AUTHENTICATION_FAILURE, ERROR_SEVERITY.HIGH,
                        e);

                    // Rethrows after logging so the caller's retry helper or outer handler sees
                    // the original exception.
                    throw;
                }
            }
        }
    }
}
