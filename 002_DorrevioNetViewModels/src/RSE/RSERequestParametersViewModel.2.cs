/*
 * Converts event-stream request parameters between this view model and the RSERequestParameters
 * model. Going to the model, GetLastKnownId reduces the generic LastKnownId and the four
 * per-datacenter ids to one value, picked by the datacenter that DorrevioUtil reports for the
 * running API instance. Going back, only the generic LastKnownId is filled, so the per-datacenter
 * properties stay null on that path. MaxEvents and the three flags pass through unchanged in both
 * directions.
 */
using Dorrevio.Net.Models.RSE;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.ViewModels.RSE
{
    public class RSERequestParametersViewModel
    {
        /// <summary>
        /// All three flags start false, so a request that omits them converts to a model with each
        /// option off.
        /// </summary>
        private bool _Echo = false;
        private bool _IsSortAscending = false;
        private bool _IncludeAllChannels = false;

        /// <summary>
        /// Fallback start id, used whenever no per-datacenter id applies.
        /// </summary>
        public long? LastKnownId { get; set; }
        public int? MaxEvents { get; set; }
        /// <summary>
        /// Per-datacenter start ids; GetLastKnownId reads only the one matching the current
        /// instance's datacenter.
        /// </summary>
        public long? Ord { get; set; }
        public long? Dfw { get; set; }
        public long? Lon { get; set; }
        public long? Syd { get; set; }

        // get the start depending on the datacenter
        private long? GetLastKnownId()
        {
            // Stays null when the datacenter is unknown or is none of the four handled cases,
            // which leads to the LastKnownId fallback below.
            long? lastKnownId = null;
            DorrevioUtil.Datacenter? dc = DorrevioUtil.GetDataCenterOfAPIInstance();
            if (dc.HasValue)
            {
                switch (dc)
                {
                    case DorrevioUtil.Datacenter.ORD:
                        lastKnownId = Ord;
                        break;
                    case DorrevioUtil.Datacenter.DFW:
                        lastKnownId = Dfw;
                        break;
                    case DorrevioUtil.Datacenter.LON:
                        lastKnownId = Lon;
                        break;
                    case DorrevioUtil.Datacenter.SYD:
                        lastKnownId = Syd;
                        break;
                }
            }
            // A per-datacenter id wins only when it is set. For example, on a LON instance with
            // Lon = 7 the result is 7; with Lon = null and LastKnownId = 42 the result is 42.
            if (lastKnownId.HasValue)
            {
                return lastKnownId;
            }
            return LastKnownId;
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

        /// <summary>
        /// The start id is resolved here, at conversion time, so the result depends on which
        /// datacenter the conversion runs in.
        /// </summary>
        public static explicit operator RSERequestParameters(RSERequestParametersViewModel rseRequestParametersViewModel)
        {
            return new RSERequestParameters()
            {
                LastKnownId = rseRequestParametersViewModel.GetLastKnownId(),
                MaxEvents = rseRequestParametersViewModel.MaxEvents,
                Echo = rseRequestParametersViewModel.Echo,
                IncludeAllChannels = rseRequestParametersViewModel.IncludeAllChannels,
                IsSortAscending = rseRequestParametersViewModel.IsSortAscending
            };
        }

        /// <summary>
        /// The model's single id goes into LastKnownId, so converting this result back yields the
        /// same id only when the matching per-datacenter property is still null.
        /// </summary>
        public static explicit operator RSERequestParametersViewModel(RSERequestParameters rseRequestParameters)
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
