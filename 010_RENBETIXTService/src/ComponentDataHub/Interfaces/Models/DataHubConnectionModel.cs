/*
 * Keeps the connection state of one terminal to the data hub, backed by its
 * TerminalAuthenticationModel. Serial number, device id, tenant token, secret and connection type
 * are read through that model, and InitSerialNumber or OverrideSerialNumber rewrite its serial
 * number in place. Authentication results are stored here as well: the principal, the client
 * service, the web app, the data hub services and the last authentication time.
 * DeleteAuthentication clears all of these together.
 */
using System;
using RENBETIX.TService.BusinessLayer.Interface;
using RENBETIX.TService.ComponentDataHub.Interfaces.ClientServices;
using RENBETIX.TService.Helper;
using IdentityManagement.Service.NSwag;
using TService;

namespace RENBETIX.TService.ComponentDataHub.Interfaces.Models
{
    public class DataHubConnectionModel
    {
        private readonly TerminalAuthenticationModel _TerminalAuthenticationModel;
        /// <summary>
        /// Stays null until DataHubServices is set or DeleteAuthentication runs; after either of
        /// those it is never null.
        /// </summary>
        private IdmServiceModel[] _DataHubServices;

        public DataHubConnectionModel(TerminalAuthenticationModel terminalAuthenticationModel)
        {
            this._TerminalAuthenticationModel = terminalAuthenticationModel ?? throw new ArgumentNullException(nameof(terminalAuthenticationModel));
        }

        public IAuthenticationClientService AuthenticationClientService { get; set; }

        public string SerialNumber
        {
            get
            {
                return _TerminalAuthenticationModel?.SerialNumber ;
            }
        }


        public void InitSerialNumber(string identityPrefix)
        {
            if (string.IsNullOrWhiteSpace(identityPrefix))
            {
                throw new ArgumentNullException(nameof(identityPrefix));
            }

            if (_TerminalAuthenticationModel == null)
            {
                throw new ArgumentNullException(nameof(_TerminalAuthenticationModel));
            }

            string serialNumber = _TerminalAuthenticationModel.SerialNumber;

            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                _TerminalAuthenticationModel.SerialNumber = identityPrefix + "/*";
                return;
            }

            if (!serialNumber.StartsWith(identityPrefix))
            {
                _TerminalAuthenticationModel.SerialNumber = identityPrefix + "/" + serialNumber;
            }
        }


        /// <summary>
        /// Replaces the serial number with no prefix handling and returns the new value as read
        /// back through SerialNumber.
        /// </summary>
        public string OverrideSerialNumber(string customSerialNumber)
        {
            if (string.IsNullOrWhiteSpace(customSerialNumber))
            {
                throw new ArgumentNullException(nameof(customSerialNumber));

            }

            _TerminalAuthenticationModel.SerialNumber = customSerialNumber;
            return this.SerialNumber;
        }

        public int DeviceId
        {
            get
            {
                if (this._TerminalAuthenticationModel != null)
                {
                    return this._TerminalAuthenticationModel.DeviceId;
                }
                // -1 means no authentication model is present.
                return -1;
            }
        }

        public AuthPrincipalModel AuthPrincipalModel
        {
            get;
            set;
        }

        public DateTimeOffset LastAuthenticate
        {
            get;
            private set;
        }

        /// <summary>
        /// Uses local time with its offset. Callers decide when a fresh authentication counts.
        /// </summary>
        public void UpdateLastAuthenticate()
        {
            this.LastAuthenticate = DateTimeOffset.Now;
        }

        public IdmServiceModel DataHubWebApp { get; set; }

        public IdmServiceModel[] DataHubServices
        {
            get
            {
                return this._DataHubServices;
            }
            // A null or empty array is stored as an empty array, so readers after a set never see
            // null.
            set
            {
                if (value == null || value.Length == 0)
                {
                    this._DataHubServices = Array.Empty<IdmServiceModel>();
                }
                else
                {
                    this._DataHubServices = value;
                }
            }
        }

        /// <summary>
        /// Clears every authentication result but keeps the terminal model, serial number and
        /// LastAuthenticate, so the same connection can authenticate again.
        /// </summary>
        public void DeleteAuthentication()
        {
            this.AuthPrincipalModel = null;
            this._DataHubServices = Array.Empty<IdmServiceModel>();
            this.DataHubWebApp = null;
            this.AuthenticationClientService = null;
        }

        /// <summary>
        /// True when the terminal does not use an auth secret.
        /// </summary>
        public bool IsIdm
        {
            get
            {
                return this._TerminalAuthenticationModel != null && !this._TerminalAuthenticationModel.IsAuthSecret;
            }
        }

        public string MandantToken
        {
            get
            {
                return this._TerminalAuthenticationModel?.MandantToken;
            }
        }

        public string DeviceAuthSecret
        {
            get
            {
                return this._TerminalAuthenticationModel?.DeviceAuthSecret;
            }
        }

        /// <summary>
        /// HasFlag needs every bit of the argument, so a combined value matches only if all its
        /// types are set.
        /// </summary>
        public bool IsTerminalConnectionType(global::TService.TSTerminalConnectionTypes tSTerminalConnection)
        {
            if (this._TerminalAuthenticationModel == null)
            {
                return false;
            }
            return this._TerminalAuthenticationModel.RefConnectionType.HasFlag(tSTerminalConnection);
        }
    }
}
