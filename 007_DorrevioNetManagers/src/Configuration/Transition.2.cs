/*
 * Transition holds a start date, an end date, a numeric offset and a time zone name as plain
 * settable properties, with no logic.
 */
using Dorrevio.Net.DataAccess.Configuration;
using Newtonsoft.Json;
using Dorrevio.Net.ExternalAPIs.Gallerel;
using Dorrevio.Net.Models.Backups;
using Dorrevio.Net.Utility;
using System;
using Dorrevio.Net.Core.Encode;

namespace Dorrevio.Net.Managers.Configuration
{
    public class Transition
    {
        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public double Offset { get; set; }

        public string TimeZoneName { get; set; }
    }
}
