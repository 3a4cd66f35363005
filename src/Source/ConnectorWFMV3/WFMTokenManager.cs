/*
 * Keeps a WorkflowMax access token usable. It loads five persisted values through the settings
 * service, obtains or refreshes the token through the OAuth service when it is missing or past its
 * expiry, and writes the values back. LoadAccessSettings is the public entry point: everything up
 * to the save runs under one process-wide lock, and the tenant lookup afterwards runs outside it.
 * The auth and settings services are created on first use unless a caller assigns replacements
 * beforehand. When the stored request token code is absent, or the token has expired and there is
 * no refresh token, the token values are cleared and an exception asks the user to authorise
 * again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Contracts.Data;

namespace ConnectorWFMV3
{
    /// <summary>
    /// Manages making requests for valid access tokens from xero's API and saving and loading them from the server settings accordingly.
    /// Handles acquiring the initial access token, refreshing it when it expires and everything inbetween.
    /// </summary>
	public class WFMTokenManager
    {
        private const string REQUEST_TOKEN_CODE_SETTING = "WFMRequestTokenCode";
        private const string ACCESS_TOKEN_SETTING = "WFMAccessToken";
        private const string TOKEN_EXPIRY_SETTING = "WFMTokenExpiry";
        private const string REFRESH_TOKEN_SETTING = "WFMRefreshToken";
        private const string TENANT_ID_SETTING = "WFMTenantId";
        /// <summary>
        /// Stored expiry text uses the invariant culture with a 12-hour clock plus AM/PM, so a
        /// 15:00 expiry is saved as 03:00:00 PM. ParseExact below needs exactly this pattern.
        /// </summary>
        private const string DATE_FORMAT = "dd/MM/yyyy hh:mm:ss tt";
        /// <summary>
        /// Static, so every instance in the process shares it and only one thread at a time reads,
        /// refreshes and saves the settings.
        /// </summary>
        private static readonly object _lock_object = new object();

        private readonly ILogger _logger;
        private readonly WFMOAuthParameters _parameters;
        private IWFMOAuthService _auth_service;
        private ISettingsService _setting_service;

        /// <summary>
        /// Starts out holding the five setting names with empty values. Its keys are the list of
        /// names requested from the settings service.
        /// </summary>
        private Dictionary<string, string> _server_settings = new Dictionary<string, string>();

        public WFMTokenManager(ILogger logger, WFMOAuthParameters auth_parameters)
        {
            _logger = logger;
            _parameters = auth_parameters;
            AddSettings();
        }

        public IWFMOAuthService AuthService
        {
            get
            {
                return _auth_service ?? (_auth_service = new WFMOAuthService());
            }
            set
            {
                _auth_service = value;
            }
        }

        public ISettingsService SettingService
        {
            get
            {
                return _setting_service ?? (_setting_service = new SettingsService());
            }
            set
            {
                _setting_service = value;
            }
        }

        private void AddSettings()
        {
            _server_settings.Add(REQUEST_TOKEN_CODE_SETTING, string.Empty);
            _server_settings.Add(ACCESS_TOKEN_SETTING, string.Empty);
            _server_settings.Add(TOKEN_EXPIRY_SETTING, string.Empty);
            _server_settings.Add(REFRESH_TOKEN_SETTING, string.Empty);
            _server_settings.Add(TENANT_ID_SETTING, string.Empty);
        }

        /// <summary>
        /// Loads an access token that is currently valid and the tenant id. Requests an access token from xero's API using the request token and saves it to be used as needed.
        /// When the access token has expired, we request a new one and update those settings as needed.
        /// </summary>
        public void LoadAccessSettings(out string token, out string tenant_id)
        {
            lock (_lock_object)
            {
                _logger.LogMessage("Load Access settings started", LogLevel.Diagnostic);

                // The dictionary is replaced by the loaded values, and the lookups below expect
                // each of the five keys to be present.
                _server_settings = SettingService.GetSettings(new HashSet<string>(_server_settings.Keys));
                string request_token_code = _server_settings[REQUEST_TOKEN_CODE_SETTING];
                if (string.IsNullOrWhiteSpace(request_token_code))
                {
                    _logger.LogMessage("Access Token Code is empty.", LogLevel.Diagnostic);
                    ClearTokenSettings();
                    throw new Exception("Unable to generate access token. Please login to WorkflowMax from oblazo Synergy Administrator before we can continue");
                }
                token = _server_settings[ACCESS_TOKEN_SETTING];
                tenant_id = _server_settings[TENANT_ID_SETTING];
                string refresh_token = _server_settings[REFRESH_TOKEN_SETTING];
                string token_expiry = _server_settings[TOKEN_EXPIRY_SETTING];
                // An empty stored expiry stays at MinValue, which the check below treats as
                // expired.
                DateTime expiry_time = DateTime.MinValue;
                if (!string.IsNullOrWhiteSpace(token_expiry))
                {
                    expiry_time = DateTime.ParseExact(token_expiry, DATE_FORMAT, CultureInfo.InvariantCulture);
                }

                // There are three cases. With no token, the request code is redeemed. With an
                // expired token and a refresh token, the token is refreshed. With an expired token
                // and no refresh token, the token values are cleared and an exception is thrown.
                if (string.IsNullOrWhiteSpace(token) || expiry_time <= DateTime.UtcNow)
                {
                    WFMTokenResponse token_response = null;
                    if (string.IsNullOrWhiteSpace(token))
                    {
                        _logger.LogMessage("Acquiring access token!", LogLevel.Diagnostic);
                        // _parameters is instance state, and it is changed here only while the
                        // lock is held.
                        _parameters.Code = request_token_code;
                        token_response = AuthService.GetToken(_parameters);
                        token = token_response.AccessToken;
                        refresh_token = token_response.RefreshToken;
                        token_expiry = token_response.ExpiryDate.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(refresh_token))
                        {
                            _logger.LogMessage("Access token has expired, requesting refresh token!", LogLevel.Diagnostic);
                            _parameters.Code = request_token_code;
                            _parameters.RefreshToken = refresh_token;
                            token_response = AuthService.RefreshToken(_parameters);
                            token = token_response.AccessToken;
                            refresh_token = token_response.RefreshToken;
                            token_expiry = token_response.ExpiryDate.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            ClearTokenSettings();
                            throw new Exception("Unable to generate access token as the refresh access token is expired. Please login to WorkflowMax using the 'Authorise' button from oblazo Synergy Administrator before we can continue");
                        }
                    }

                    // Only the three token values are updated, and the tenant id keeps whatever
                    // was loaded.
                    _server_settings[ACCESS_TOKEN_SETTING] = token;
                    _server_settings[REFRESH_TOKEN_SETTING] = refresh_token;
                    _server_settings[TOKEN_EXPIRY_SETTING] = token_expiry;
                }
                // Runs even when nothing changed, writing back the values just loaded.
                SettingService.SaveSettings(_server_settings);

                _logger.LogMessage("Load Access settings finished", LogLevel.Diagnostic);
            }
            // Runs outside the lock: an empty tenant id is looked up with the current token and
            // the organisation name, then handed back through the out parameter.
            _logger.LogMessage("Load Tenant Id started.", LogLevel.Diagnostic);
            if (string.IsNullOrWhiteSpace(tenant_id))
            {
                tenant_id = AuthService.GetTenantId(token, _parameters.OrganizationName);
            }
            _logger.LogMessage("Load Tenant Id finished", LogLevel.Diagnostic);
        }

        /// <summary>
        /// Empties four values in the dictionary and leaves the request token code as loaded.
        /// </summary>
        private void ClearTokenSettings()
        {
            _server_settings[ACCESS_TOKEN_SETTING] = string.Empty;
            _server_settings[REFRESH_TOKEN_SETTING] = string.Empty;
            _server_settings[TOKEN_EXPIRY_SETTING] = string.Empty;
            _server_settings[TENANT_ID_SETTING] = string.Empty;
        }
    }
}
