using new_ver_integration.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.ML.Data;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using System.Text.Json;
using Microsoft.ML;
using new_ver_integration;

namespace new_ver_integration.Services
{
    /// <summary>
    /// Settings object for system-wide behaviour, created with defaults of a 500 ms live output
    /// refresh and both startup preload switches on.
    /// </summary>
    public class SystemSettingsInfo
    {
        /// <summary>
        /// Global UI/TTL cache duration (ms) for Live Output stream endpoints.
        /// </summary>
        public int liveOutputPollMs { get; set; } = 500;
        /// <summary>
        /// Explicit enable/disable switch for aggressive startup preload into RAM cache.
        /// Kept separate from adaptive budget refinements.
        /// </summary>
        public bool startupRamPreloadEnabled { get; set; } = true;
        /// <summary>
        /// User-configurable start-page startup behavior for heavyweight UI/tab pre-init only.
        /// Enabled = preemptively wake heavyweight start-page widgets/tabs.
        /// Disabled = preserve lazy start-page init and only warm lightweight summary/cache work when still allowed.
        /// </summary>
        public bool startupPreemptivePreInitEnabled { get; set; } = true;
    }
}
