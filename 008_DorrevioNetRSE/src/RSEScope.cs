using System;
using System.Text;
using Dorrevio.Net.Settings;

namespace Dorrevio.Net.RSE
{
    /// <summary>
    /// An RSEScope represents the endpoint for a message by combining an RSE configured string that determines
    /// the scope in RSE of the message with an optional string that identifies the complete context of the message.
    /// </summary>
    public class RSEScope
    {
        /// <summary>
        /// RSE Http Mode - https or http.
        /// </summary>
        public string HttpMode
        {
            // Only the exact, case-sensitive string "true" selects https; any other value, or a
            // missing one, gives http.
            get
            {
                return (AppSetting.Settings[WEBSITE_SETTING.RSE_USE_SSL.ToString()] == "true" ? "https" : "http");
            }
        }

        /// <summary>
        /// RSE Host URL.
        /// </summary>
        public string Host
        {
            get
            {
                // Read from settings on every access, so changes to the settings apply to the next
                // URI that is built.
                return AppSetting.Settings[WEBSITE_SETTING.RSE_HOST.ToString()];
            }
        }

        /// <summary>
        /// RSE scope.
        /// </summary>
        public string Scope { get; set; }

        /// <summary>
        /// RSE Channel.
        /// </summary>
        public string Channel { get; set; }

        /// <summary>
        /// Constructor that sets the channel and urlEndString of the RSE endpoint.
        /// </summary>
        /// <param name="scope">The scope to which the request should be sent.</param>
        /// <param name="channel">The channel to which the request should be sent.</param>
        public RSEScope(string scope, string channel)
        {
            Scope = scope;
            Channel = channel;
        }

        /// <summary>
        /// Constructor that sets the urlEndString of the RSE endpoint.
        /// </summary>
        /// <param name="scope">The scope to which the request should be sent.</param>
        public RSEScope(string scope)
        {
            // Channel stays null, so ToString leaves out the channel segment.
            Scope = scope;
        }

        /// <summary>
        /// Overrides the ToString() method for this class.
        /// </summary>
        /// <returns>RSE Uri.</returns>
        public override string ToString()
        {
            StringBuilder baseUri = new StringBuilder();
            baseUri.AppendFormat("{0}://{1}/{2}", HttpMode, Host, Scope);

            if (!string.IsNullOrEmpty(Channel))
            {
                baseUri.AppendFormat("/{0}", Channel);
            }

            return baseUri.ToString();
        }

        /// <summary>
        /// Returns the current 'ToString()' value as a System URI.
        /// </summary>
        /// <returns>URI of the endpoint.</returns>
        public Uri ToUri()
        {
            // Throws if the settings produce a URI that is not valid, such as when the host is
            // empty.
            return new Uri(ToString());
        }
    }
}
