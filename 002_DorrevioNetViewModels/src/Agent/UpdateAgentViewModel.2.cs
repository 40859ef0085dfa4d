/*
 * Plain settings holder for an agent update: a backup datacenter name and two switches, the
 * service-net one marked required.
 */
using System;
using Dorrevio.Net.ViewModels;
using Dorrevio.Net.Models.Security;
using System.ComponentModel.DataAnnotations;
using Dorrevio.Net.Models;

namespace Dorrevio.Net.ViewModels.Agent
{
	public class UpdateAgentViewModel : ViewModelBase
	{
		public string BackupDatacenter { get; set; }

		[ Required]
		public Boolean UseServiceNet { get; set; }

		public Boolean UseFailoverUri { get; set; }
	}
}
