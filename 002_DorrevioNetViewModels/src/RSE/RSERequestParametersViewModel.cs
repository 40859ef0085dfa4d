/*
 * Carries paging and filter options for an event feed and converts them to and from the domain
 * request. Going to the domain, the last known event id comes from the per-datacenter field that
 * matches where this API instance runs, with LastKnownId as the fallback. Coming back, only
 * LastKnownId is filled and the per-datacenter fields stay null.
 */
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ViewModels.RSE
{
    public class RSERequestParametersViewModel
    {
        public long? LastKnownId { get; set; }
        public int? MaxEvents { get; set; }

        /// <summary>
        /// Holds one last-seen id per datacenter, so a client can keep a separate position for each
        /// region and the serving instance picks its own.
        /// </summary>
        public long? Ord { get; set; }
        public long? Dfw { get; set; }
        public long? Lon { get; set; }
        public long? Syd { get; set; }

        /// <summary>
        /// Example: on an instance in LON with Lon = 500 and LastKnownId = 100 the result is 500.
        /// With Lon null, or on a datacenter that no case matches, it falls back to 100, and if
        /// both are null the result is null.
        /// </summary>
        private long? GetLastKnownId()
        {
            long? lastKnownIdFromRegion = null;

            switch (DorrevioUtil.GetDataCenterOfAPIInstance())
            {
                case DorrevioUtil.Datacenter.ORD:
                    lastKnownIdFromRegion = this.Ord;
                    break;
                case DorrevioUtil.Datacenter.DFW:
                    lastKnownIdFromRegion = this.Dfw;
                    break;
                case DorrevioUtil.Datacenter.LON:
                    lastKnownIdFromRegion = this.Lon;
                    break;
                case DorrevioUtil.Datacenter.SYD:
                    lastKnownIdFromRegion = this.Syd;
                    break;
            }

            return lastKnownIdFromRegion ?? this.LastKnownId;
        }

        public bool Echo
        {
            get
            {
                return _Echo;
            }
            set
            {
                _Echo = value;
            }
        }

        private bool _Echo;

        public bool IsSortAscending
        {
            get
            {
                return _IsSortAscending;
            }
            set
            {
                _IsSortAscending = value;
            }
        }

        private bool _IsSortAscending;

        public bool IncludeAllChannels
        {
            get
            {
                return _IncludeAllChannels;
            }
            set
            {
                _IncludeAllChannels = value;
            }
        }

        private bool _IncludeAllChannels;


        /// <summary>
        /// Echo, IncludeAllChannels and IsSortAscending default to false when the client leaves
        /// them out.
        /// </summary>
        public static explicit operator Dorrevio.Net.Models.RSE.RSERequestParameters(RSERequestParametersViewModel rseRequestParametersViewModel)
        {
            return new Models.RSE.RSERequestParameters()
            {
                LastKnownId = rseRequestParametersViewModel.GetLastKnownId(),
                MaxEvents = rseRequestParametersViewModel.MaxEvents,
                Echo = rseRequestParametersViewModel.Echo,
                IncludeAllChannels = rseRequestParametersViewModel.IncludeAllChannels,
                IsSortAscending = rseRequestParametersViewModel.IsSortAscending
            };
        }

        public static explicit operator RSERequestParametersViewModel(Dorrevio.Net.Models.RSE.RSERequestParameters rseRequestParameters)
        {
            return new RSERequestParametersViewModel()
            {
                LastKnownId = rseRequestParameters.LastKnownId,
                MaxEvents = rseRequestParameters.MaxEvents,
                Echo = rseRequestParameters.Echo,
                IncludeAllChannels = rseRequestParameters.IncludeAllChannels,
                IsSortAscending = rseRequestParameters.IsSortAscending
            };
        }
    }
}
