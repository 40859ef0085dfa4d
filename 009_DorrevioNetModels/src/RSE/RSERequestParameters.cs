/*
 * Builds the query string for an event request from a last-known id, a maximum event count, a sort
 * direction, and echo and all-channels flags.
 */
using System;
using System.Text;

namespace Dorrevio.Net.Models.RSE
{
    public class RSERequestParameters
    {
        private bool _IsSortAscending;
        private bool _Echo;
        private bool _IncludeAllChannels;

        public Nullable<Int64> LastKnownId { get; set; }
        public Nullable<int> MaxEvents { get; set; }

        public bool IsSortAscending
        {
            get { return _IsSortAscending; }
            set { _IsSortAscending = value; }
        }

        public bool Echo
        {
            get { return _Echo; }
            set { _Echo = value; }
        }

        public bool IncludeAllChannels
        {
            get { return _IncludeAllChannels; }
            set { _IncludeAllChannels = value; }
        }

        /// <summary>
        /// The result always starts with "?echo=" and ends with "&amp;sort=", and any optional
        /// parts come between them in a fixed order. Example: Echo true, LastKnownId 42, MaxEvents
        /// null, IncludeAllChannels false and ascending order give
        /// "?echo=true&amp;last-known-id=42&amp;sort=1".
        /// </summary>
        public override string ToString()
        {
            StringBuilder paramString = new StringBuilder();
            paramString.AppendFormat("?echo={0}", this.Echo.ToString().ToLower());

            if (this.LastKnownId.HasValue)
            {
                paramString.AppendFormat("&last-known-id={0}", this.LastKnownId);
            }

            if (this.IncludeAllChannels)
            {
                paramString.Append("&events=all");
            }

            if (this.MaxEvents != null)
            {
                paramString.AppendFormat("&max-events={0}", this.MaxEvents);
            }

            paramString.AppendFormat("&sort={0}", (this.IsSortAscending) ? "1" : "-1");
            
            return paramString.ToString();
        }
    }
}
