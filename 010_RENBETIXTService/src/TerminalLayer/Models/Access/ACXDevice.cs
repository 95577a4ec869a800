/*
 * Drives one door access-control terminal through the ACXDLL wrapper: it opens a network or serial
 * link, exchanges command telegrams with the terminal and writes every outcome to the database
 * log. All traffic goes through sendOrder, which sends one command, waits for the reply, retries
 * up to maxAttempts and returns the reply command code. retSetToDeviceResult and retGetTEResult
 * then copy the reply text into inBuffer. The Get and Set helpers each wrap one command and share
 * the OutBuffer and inBuffer fields, so a caller sets OutBuffer just before a Set call and reads
 * inBuffer just after it. The larger routines call these helpers in a fixed order, usually a count
 * telegram before the records it announces, and then update and save the terminal state; sendOrder
 * reconnects by itself when it finds the link closed.
 */
using System;
using System.Data;
using RENBETIX.TService.BusinessLayer.Service;
using TService;
using System.Resources;
using System.Globalization;
using System.IO.Ports;

namespace RENBETIX.TService.TerminalLayer.Models.Access
{
	/// <summary>
	/// Summary description for ACXDevice.
	/// </summary>
	public class ACXDevice : TSTerminal
	{
		/// <summary>
		/// Chosen by ParseConnectionType from the connection-type bits and possibly switched to
		/// SerialModem by ParseConnectionPara; Connect uses it to decide between OpenKommNet and
		/// OpenKommSer.
		/// </summary>
		private ACXPortType portType;
		/// <summary>
		/// Passed to the open calls in Connect; the first constructor sets it to None, and
		/// GetDevicePara raises it again only when the configured device log mode is 1.
		/// </summary>
		private ACXLogMode logMode = ACXLogMode.LogAndDebugLogWithoutConsole;
		/// <summary>
		/// Sent with every telegram in sendOrder and expected back in WarteAufTele as the sender
		/// side of the exchange.
		/// </summary>
		private int senderAdress = 768;
		/// <summary>
		/// Number of send attempts per telegram in sendOrder and of open attempts in Connect; the
		/// constructors replace it with the environment value when that value is non-zero.
		/// </summary>
		private int maxAttempts = 3;
		/// <summary>
		/// Reply timeout in milliseconds handed to ACXDLL.SetParameter after a connection opens;
		/// SetDeviceClearCards multiplies it by ten for one command and then sets it back.
		/// </summary>
		private int timeOut = 1500;
		/// <summary>
		/// Telegram counter passed with each SendeTele call; sendOrder raises it by one per
		/// command, and Connect and DisConnect set it back to 1, so numbering starts over on every
		/// new link.
		/// </summary>
		private int blockident = 1;
		/// <summary>
		/// Text of the latest command and answer, built by sendOrder and written into the sent-data
		/// log files by the GenSend routines, SetDeviceSWChange, SetTimeToDevice and ResetToDevice.
		/// </summary>
		private string logTele = "";

		/// <summary>
		/// Builds the device from its database record: defaults are set first, then GetDevicePara
		/// overwrites them with the stored type, connection, address, port and log settings, so
		/// values read from the database win over these defaults.
		/// </summary>
		public ACXDevice(int deviceID, TSLogger logger, TSEnvironment sysenv):base()
		{
			DeviceID = deviceID;
			_Logger = logger;
			_SysEnv = sysenv;

			// Set to None before GetDevicePara runs, so logging in the native library stays off
			// unless the database record asks for it.
			LogMode = ACXLogMode.None;
			_DeviceData = new ACXDeviceData(logger,_SysEnv,deviceID);
			// The datagrammer receives the device-data object here, so it has access to the same
			// data that GenSend routines load into it.
			datagrammer = new ACXDatagrammer(_DeviceData);

			dllPath = "";
			OutBuffer = "";
			inBuffer = "";
			logTele = "";

			protocolType = TSTerminalProtocols.ACX.ToString();
			connectionType = 1;
			deviceAdress = 9;
			portType = ACXPortType.IPSocket;
			rtsMode = TSRtsMode.RtsOff;
			// Reads the stored parameters and runs ParseConnectionType, which replaces the
			// IPSocket port type set just above.
			GetDevicePara();

			// A handle of -1 marks a link that was never opened; DisConnect sets it to 0, and only
			// values above 0 count as open.
			connectionHandle = -1;
			isLicensed = true;
			UpdEffectMode = TSUpdateEffectModes.AccessControl;

			// A zero in the environment means "not configured", so the field defaults of 1500 ms
			// and 3 attempts stay in force.
			if (_SysEnv.ACXTimeOutMilliSeconds != 0)
				TimeOut = _SysEnv.ACXTimeOutMilliSeconds;
			if (_SysEnv.ACXSendReceiveRepeats != 0)
				maxAttempts = _SysEnv.ACXSendReceiveRepeats;

			// Loads the stored terminal state after all connection settings are known.
			GetTerminalState();
		}

		/// <summary>
		/// Builds the device from explicit arguments instead of the database; adress485 is the bus
		/// address sent with every telegram, and connectionPara may switch the port to modem and
		/// set RTS.
		/// </summary>
		public ACXDevice(int deviceID, TSLogger logger, TSEnvironment sysenv, 
			             string dllPath, int adress485, string ipAdress, int ipPort, string connectionPara):base()
		{
			DeviceID = deviceID;
			_Logger = logger;
			_SysEnv = sysenv;

			this.dllPath = dllPath;
			this.deviceAdress = adress485;
			this.ipAdress = ipAdress;
			this.ipPort = ipPort;
			this.inBuffer = "";
			this.logTele = "";
			this.rtsMode = TSRtsMode.RtsOff;
			this.connectionPara = connectionPara;
			portType = ACXPortType.IPSocket;

			protocolType = TSTerminalProtocols.ACX.ToString();
			deviceType = "AC";
			description = "Gerätestandort";
			connectionType = 1;
			connectionHandle = -1;
			outBuffer = "";
			isLicensed = true;
			// ParseSerialPortPara works on the inherited serialPortPara field, which this
			// constructor does not assign from its arguments.
			ParseSerialPortPara();
			ParseConnectionPara();
			// Unlike the other constructor, the datagrammer here is created without the
			// device-data object.
			datagrammer = new ACXDatagrammer();
			_DeviceData = new ACXDeviceData(_Logger,_SysEnv,DeviceID);

			UpdEffectMode = TSUpdateEffectModes.AccessControl;
			if (_SysEnv.ACXTimeOutMilliSeconds != 0)
				TimeOut = _SysEnv.ACXTimeOutMilliSeconds;
			if (_SysEnv.ACXSendReceiveRepeats != 0)
				maxAttempts = _SysEnv.ACXSendReceiveRepeats;

			GetTerminalState();
		}

		/// <summary>
		/// Finalizer; passes false so that Dispose in the base class runs its unmanaged-only path.
		/// </summary>
		~ACXDevice() 
		{
			Dispose(false);
		}

		public int	MaxAttempts
		{
			get {return maxAttempts;}
			set {maxAttempts = value;}
		}

		public int	TimeOut
		{
			get {return timeOut;}
			set {timeOut = value;}
		}

		/// <summary>
		/// Exposes the telegram counter that sendOrder increments and Connect and DisConnect set
		/// back to 1.
		/// </summary>
		public int	Blockident
		{
			get {return blockident;}
			set {blockident = value;}
		}

		public ACXLogMode LogMode
		{
			get {return logMode;}
			set {logMode = value;}
		}

		public int SenderAdress
		{
			get {return senderAdress;}
			set {senderAdress = value;}
		}

		/// <summary>
		/// Opens the link, retrying up to maxAttempts times, then sets the reply timeout on success
		/// or records the library error and an Error terminal state on failure. Every other
		/// operation needs connected to be true; sendOrder calls this method when it finds the link
		/// closed.
		/// </summary>
		public override void Connect()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			int tryCount = 0;
			string connec = "";
			// The native library writes its own log files under the service log directory in the
			// LOGDevice\ACX subfolder.
			ACXDLL.SetLogDirectory(TSEnvironment.LogDirPath + "\\LOGDevice\\ACX\\");
			ACXLogMode logm = logMode;
			// Each new link starts its telegram numbering at 1.
			blockident = 1;
			string endeString = "";

			try
			{
				if (_SysEnv.acxdllVersion != null && _SysEnv.acxdllVersion.CompareTo(new Version(2, 0, 5, 0)) >= 0)
				{
					ACXDLL.SetPing(_SysEnv.ACXPingType);
					_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sDebug"),
						"SetPing - " + _SysEnv.ACXPingType,
						DeviceID, protocolType);
				}
				// Stops on the first handle above zero or after maxAttempts tries; with the
				// default of 3, three failed opens end the loop with connected still false.
				while(!connected && tryCount<maxAttempts)
				{
					tryCount++;
					if (portType == ACXPortType.IPSocket)
					{
						// Closes any earlier handle before each attempt so that a failed or stale
						// handle is released before a new one is requested.
						DisConnect();
						// ipAdress is passed by reference, so the library may write back into the
						// field.
						connectionHandle = ACXDLL.OpenKommNet(ipPort, ref ipAdress, logMode);
						if (connectionHandle > 0) connected=true;
						connec = " Port:IPAdress=" + ipPort.ToString() + ":" + ipAdress;
					}
					// The three serial flavours share the same open call; the modem variant
					// differs only in how the port type was chosen.
					if( (portType == ACXPortType.SerialPCI)    | 
						(portType == ACXPortType.SerialModem)  | 
						(portType == ACXPortType.Serial))
					{
						DisConnect();
						connectionHandle = ACXDLL.OpenKommSer(comPort, baud, rtsMode, logMode);
						if (connectionHandle > 0) connected=true;
						connec = " SerialPortPara=" + serialPortPara;
					}

					// The log line shows the time of day with milliseconds padded to three digits,
					// e.g. 7 ms becomes "007", so attempts can be told apart within one second.
					DateTime tnow = DateTime.Now;
					endeString = "ACXPortType." + portType.ToString() + "; DeviceAdress=" + deviceAdress.ToString() + "; " + connec + "; ACXLogMode." + logm.ToString() + "; Connected=" + connected.ToString() + "; Verbindungsversuch " + tryCount.ToString() + "/" + 
						maxAttempts.ToString() + "; ConnectionHandle=" + connectionHandle.ToString() + "; TimeOut=" + timeOut.ToString() + "; MaxAttempts=" + maxAttempts.ToString() + "; Zeit: " + tnow.ToLongTimeString() + "." + (tnow.Millisecond).ToString().PadLeft(3, '0');
				}
			}
			catch(Exception ex)
			{
				_SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sOpenConnection"),
					ex.ToString() + "; " + endeString,
					DeviceID, protocolType);
				DisConnect();
			}
			// The reply timeout must be set on the new handle before any telegram is sent, because
			// WarteAufTele waits according to this setting.
			if(connected)
			{
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sConnectionOpened"),
					endeString,
					DeviceID, protocolType);
				ACXDLL.SetParameter(connectionHandle, timeOut);
			}

			// On failure the native library's own error text, when not blank, replaces
			// lastErrorMessage before the state is marked Error and saved to the database.
			if(!connected)
			{
				string apilasterror = ACXDLL.GetLastErrorMessage();
				if (!string.IsNullOrWhiteSpace(apilasterror))
					lastErrorMessage = apilasterror;

				connLastErr = DateTime.Now;
				SetTerminalState(TSSetToDeviceResult.Error);
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sConnectionNotOpened"),
					lastErrorMessage + "; " + endeString,
					DeviceID, protocolType);
				SaveTerminalState();
			}
		}

		/// <summary>
		/// Closes the native handle if one is open, resets the link fields and logs the close
		/// together with the current call stack, which shows which caller ended the link.
		/// </summary>
		public override void DisConnect()
		{
			int retval = -1;
			// The previous handle and connection flag are saved because they are reset below but
			// still needed for the log text and the decision whether to log.
			int prevcHandle = connectionHandle;
			bool prevConnectState = connected;
			DateTime storedtime = DateTime.Now;

			// Only handles above zero are closed; the -1 and 0 markers skip the native call and
			// leave retval at -1.
			if(connectionHandle>0) retval = ACXDLL.CloseKommunikation(connectionHandle);
			// Set to 0 whether or not the close succeeded, so the old handle is never used again.
			connectionHandle = 0;
			connected = false;
			blockident = 1;
			#region Stacktrace
			System.Diagnostics.StackFrame sf;
			System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace();
			string stackString="";
			// Collects every frame of the current call stack into one string, dropping the
			// "filename unknown" suffix that frames without debug info produce.
			for (int i=0; i<stackTrace.FrameCount; i++)
			{
				sf = stackTrace.GetFrame(i);
				string compString = sf.ToString();
				compString = "  " + compString.Replace("in file:line:column <filename unknown>:0:0"," ");
				stackString += compString;
			}
			#endregion

			string endeString = "ACXPortType." + portType.ToString() + "; DeviceAdress=" + deviceAdress.ToString() + "; geschlossenes ConnectionHandle=" + prevcHandle.ToString() + "; Connected=" + connected.ToString() +
				"; " + stackString;
			// Nothing is logged when the device was not connected before the call; a close result
			// of 0 is logged as success and any other value as an error.
			if (prevConnectState && retval == 0)
				_SysEnv.DB.LogEvent(TSLogCategories.Development | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sConnectionClosed"),
					endeString,
					DeviceID, protocolType);
			if (prevConnectState && retval != 0)
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sConnectionNotClosed"),
					endeString,
					DeviceID, protocolType);
		}

		/// <summary>
		/// Sends the computed device time as one telegram and succeeds only when the reply code is
		/// RET_CODE_OK; the result goes into the terminal state and, on success, into
		/// SetTimeLastCompleteOk.
		/// </summary>
		public override TSSetToDeviceResult SetTimeToDevice()
		{
			// Durations are reported in milliseconds: Ticks count 100 ns, so dividing the
			// difference by 10000 turns 15,000,000 ticks into 1500 ms.
			long startZeit		= DateTime.Now.Ticks; 

			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			string telegram = "";
			// ComputeDeviceTime supplies the terminal's local time, which may differ from server
			// time by the configured time zone and summer-time settings.
			DateTime compTime = ComputeDeviceTime();
			// datePattern gives dot-separated fields with a four-digit year followed by two-digit
			// month, day, hour, minute and second.
			string timeString = compTime.ToString(datePattern);
			telegram = timeString;
			logTele = "";
			// telegram is passed by reference and holds the terminal's reply text after the call.
			int ret = sendOrder(ACXCmd.SCMD_SEND_TIME, ref telegram, maxAttempts);
			TSSetToDeviceResult retVal = retSetToDeviceResult(ret, telegram);
			// retSetToDeviceResult returns Ok for any reply other than RET_OK, so the exact
			// acknowledgement code is checked here as well.
			if (retVal==TSSetToDeviceResult.Ok && (ret==(int)ACXRetCode.RET_CODE_OK)==false)			
			{
				retVal = TSSetToDeviceResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retVal == TSSetToDeviceResult.Ok)
			{
				_SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSetTerminalTime"),
					"Erfolgreich. Zeit=" + timeString,
					DeviceID, protocolType, 
					retVal.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
				// The sent time is written to the set-time log file, which is created anew each
				// time.
				LogSentData(compTime.ToString(), TSTerminal.EnumSendLogFilenameType.Settime, TSTerminal.logwriteMode.Create);
			}
			else
			{
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSetTerminalTime"),
					"Buffer: " + inBuffer,
					DeviceID, protocolType, 
					retVal.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			}
			SetTerminalState(retVal);
			if (retVal == TSSetToDeviceResult.Ok)
				SetTimeLastCompleteOk = DateTime.Now;
			return retVal;
		}

		/// <summary>
		/// Returns Ok without contacting the terminal, so callers that delete bookings after
		/// reading see no error.
		/// </summary>
		public override TSSetToDeviceResult DeleteTEFromDevice()
		{
			// nichts zu tun, wird nicht mehr unterstützt
			return TSSetToDeviceResult.Ok;
		}

		/// <summary>
		/// Always logs an error and returns Error without sending anything; SetToDevice with the
		/// matching action flags does the work instead.
		/// </summary>
		[Obsolete("SetToDevice verwenden")]
		public override TSSetToDeviceResult SetHardwareDefToDevice(TSSetHardwareDefToDeviceActions actions)
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
				TSEnvironment.ResMgr.GetString("sSendBaseData"),
				"SetHardwareDefToDevice darf nicht mehr für SubTasks benutzt werden.",
				DeviceID, protocolType, TSSetToDeviceResult.Error.ToString(), 0);

			return TSSetToDeviceResult.Error;
		}

		/// <summary>
		/// Sends the full parameter set in this order: device data, access profiles, door profiles,
		/// clearing and then setting the summer/winter switch dates, holidays and finally the
		/// clock. Every step runs even when an earlier one failed; each failure adds one to errors,
		/// and any error makes the whole call return Error.
		/// </summary>
		protected override TSSetToDeviceResult SendBaseDataToDevice(string parameterGroups)
		{
			TSSetToDeviceResult retval = TSSetToDeviceResult.Error;
			int	errors			= 0;
			long startZeit		= DateTime.Now.Ticks; 
			string	logResetTerminal	= "Senden Basisdaten aus Datenbank. ";

			// Device data goes first, then the profile counts and profiles, so that the terminal
			// knows its configuration before the profiles that use it.
			if (GenSendDeviceData()  == TSSetToDeviceResult.Error) errors++;
			if (GenSendProfiles()    == TSSetToDeviceResult.Error) errors++;
			if (GenSendDoorProfiles()== TSSetToDeviceResult.Error) errors++;

			// The summer-time helpers build their own payload, so OutBuffer is cleared to leave no
			// text from the previous step behind.
			OutBuffer = "";
			retval = SetDeviceClearSWChange();
			if (retval == TSSetToDeviceResult.Error) 
				errors++;
			OutBuffer = "";
			// Old switch dates are cleared before new ones are sent, so no dates from earlier runs
			// remain in the terminal.
			retval = SetDeviceSWChange();
			if (retval == TSSetToDeviceResult.Error) 
				errors++;
			if (GenSendHolidays() == TSSetToDeviceResult.Error) 
				errors++;
			outBuffer = "";
			// The clock is set last, after the summer-time dates are in place.
			retval = SetTimeToDevice();
			if (retval == TSSetToDeviceResult.Error) 
				errors++;
			// With three failed steps the log reads "3 Fehler" and the result is Error even if the
			// final clock step succeeded.
			if (errors>0)
			{
				retval = TSSetToDeviceResult.Error;
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Beim Senden der Gerätedaten sind " + errors.ToString() + " Fehler aufgetreten.",
					DeviceID, protocolType, 
					retval.ToString(), 
					(DateTime.Now.Ticks - startZeit)/10000);
			}
			else
			{
				_SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					logResetTerminal + "; ParameterGroups=" + parameterGroups,
					DeviceID, protocolType, 
					retval.ToString());
			}

			return retval;
		}

		/// <summary>
		/// Runs each step whose flag is set in action, in a fixed order: reset, base data, access
		/// profiles, door profiles, summer-time switch, holidays, clearing cards and time. Most
		/// steps assign retval, so the returned result and the saved terminal state come mainly
		/// from the last step that ran.
		/// </summary>
		public override TSSetToDeviceResult SetToDevice(int action, string dataToSend)
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long	startZeit		= DateTime.Now.Ticks; 
			TSSetToDeviceResult retval = TSSetToDeviceResult.Error;

			// action is a bit mask; several flags can be combined, and each set flag runs its step
			// once.
			if ((action & (int) TSSetToDeviceActions.ResetTerminal) != 0)
				retval = ResetToDevice();
			if ((action & (int) TSSetToDeviceActions.SendBaseData) != 0)
			{
				string parameterGroups = TSEnvironment.GetKeyValue("ParameterGroups", dataToSend);
				// Only the exact value "all" sends the full base-data set; any other value,
				// including an empty one, sends just the device data telegram.
				if (parameterGroups.Equals("all"))
					retval = SendBaseDataToDevice(parameterGroups);
				else
					retval = GenSendDeviceData();
			}
			if ((action & (int) TSSetToDeviceActions.SendAccessProfiles) != 0)
				retval = GenSendProfiles();
			if ((action & (int) TSSetToDeviceActions.SendDoorProfiles) != 0)
				retval = GenSendDoorProfiles();
			// Clearing must precede setting, and only the result of the setting step is kept in
			// retval.
			if ((action & (int) TSSetToDeviceActions.SetSummerWinterTimeSwitch) != 0)
			{
				OutBuffer = "";
				retval = SetDeviceClearSWChange();
				OutBuffer = "";
				retval = SetDeviceSWChange();
			}
			// Here the holiday result replaces the previous retval, so a failed holiday transfer
			// is reported as Error.
			if ((action & (int) TSSetToDeviceActions.SendHolidays) != 0)
				retval = GenSendHolidays();
			if ((action & (int) TSSetToDeviceActions.DeleteIDCards) != 0)
				retval = SetDeviceClearCards();
			if ((action & (int) TSSetToDeviceActions.SynchronizeTime) != 0)
				retval = SetTimeToDevice();

			SetTerminalState(retval);
			// HWDefLastCompleteOk is only stamped when base data was requested and the final
			// result is Ok.
			if (retval==TSSetToDeviceResult.Ok && (action & (int)TSSetToDeviceActions.SendBaseData) != 0)
				HWDefLastCompleteOk = DateTime.Now;
			// The terminal state is written to the database after every call, whatever the result.
			SaveTerminalState();
			return retval;
		}

		/// <summary>
		/// Public entry for a terminal reset that adds the disposed check before calling
		/// ResetToDevice.
		/// </summary>
		public TSSetToDeviceResult Reset()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			return ResetToDevice();
		}

		/// <summary>
		/// Asks for the connection state, booking count, card count, profile count, firmware
		/// version and terminal time in one call.
		/// </summary>
		public override TSSetToDeviceResult GetOpModeFromDevice()
		{
			return GetOpModeFromDevice(TSGetOPModeFromDeviceActions.GetConnectState | TSGetOPModeFromDeviceActions.GetTECount |
				TSGetOPModeFromDeviceActions.GetIDCardCount | TSGetOPModeFromDeviceActions.GetProfileCount |
				TSGetOPModeFromDeviceActions.GetFirmwareVersion | TSGetOPModeFromDeviceActions.GetTime);
		}

		/// <summary>
		/// Queries the requested status values from the terminal, collects them as "Key=Value; "
		/// pairs in deviceMode and merges them into opMode. It connects itself if needed and
		/// disconnects afterwards only when it opened the link, so a caller's open connection is
		/// left as it was.
		/// </summary>
		public override TSSetToDeviceResult GetOpModeFromDevice(TSGetOPModeFromDeviceActions actions)
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long	startZeit	= DateTime.Now.Ticks; 
			// Replies may be padded with spaces or NUL characters; these are trimmed from both
			// ends before the values are stored.
			char[]	ctrimm1 = new char[]{(char)0x20, (char)0x00};
			string	deviceMode = "";
			bool	wasConnected = true;
			if (!connected)
			{
				wasConnected = false;
				Connect();
			}

			TSSetToDeviceResult retval = TSSetToDeviceResult.Error;
			// A connection-state check is done by asking for the booking count, so both flags lead
			// to the same telegram and a reply proves the link works.
			if (((actions & TSGetOPModeFromDeviceActions.GetConnectState) != 0) | ((actions & TSGetOPModeFromDeviceActions.GetTECount) != 0))
			{
				if (GetCountBookings()==TSGetTEResult.Error)	retval=TSSetToDeviceResult.Error;
				else
				{
					deviceMode += "TECount=" + inBuffer.Trim(ctrimm1) + "; ";
					retval=TSSetToDeviceResult.Ok;
				}
			}

			// Stays "unknown" unless the firmware flag is set and the version telegram succeeds.
			string firmware = "unknown";
			if ((actions & TSGetOPModeFromDeviceActions.GetFirmwareVersion) != 0)
			{
				if (GetVersion()==TSGetTEResult.Ok)
				{
					firmware = inBuffer.Trim(ctrimm1);
					deviceMode += "FirmwareVersion=" + firmware + "; ";
					retval=TSSetToDeviceResult.Ok;
				}
				else retval=TSSetToDeviceResult.Error;
			}

			// Card count and time are only queried when the firmware version was read in this same
			// call; without the firmware flag both steps are skipped.
			if (((actions & TSGetOPModeFromDeviceActions.GetIDCardCount) != 0) & (!firmware.Equals("unknown")))
			{
				if (GetCountCards()==TSGetTEResult.Ok)
				{
					deviceMode += "IDCardCount=" + inBuffer.Trim(ctrimm1) + "; ";
					retval=TSSetToDeviceResult.Ok;
				}
				else retval=TSSetToDeviceResult.Error;
			}
			// Each later query overwrites retval, so the result reflects the last query that ran.
			if (((actions & TSGetOPModeFromDeviceActions.GetTime) != 0) & (!firmware.Equals("unknown")))
			{
				if (GetDeviceTime()==TSGetTEResult.Ok)
				{
					string zeit = inBuffer.Trim(ctrimm1);
					if (!zeit.Equals(""))
					{
						// The terminal's reply is parsed with the same datePattern used to send
						// the time.
						DateTime terminalTime = DateTime.ParseExact(zeit, datePattern, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
						// Positive values mean the terminal runs ahead of the server; e.g. 90.4
						// seconds ahead is printed as "90" by the format below, and 30 seconds
						// behind as "-30".
						TimeSpan diff = terminalTime.Subtract(DateTime.Now);
						deviceMode += "TimeDifferenceSec=" + diff.TotalSeconds.ToString("#########0") + "; Time=" + terminalTime.ToString();
						retval=TSSetToDeviceResult.Ok;
					}
					else
						deviceMode += "TimeDifferenceSec=unknown; ";
				}
				else retval=TSSetToDeviceResult.Error;
			}
			if (retval == TSSetToDeviceResult.Ok)
			{
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sOpMode"),
					"GetOpModeFromDevice(" + actions + ") -> DeviceMode=" + deviceMode,
					DeviceID, protocolType, 
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
				// Plain connection checks and serial-number requests are logged but do not change
				// opMode or lastGetOpModeOk.
				if (actions!=TSGetOPModeFromDeviceActions.GetConnectState && actions!=TSGetOPModeFromDeviceActions.GetSerialNumber)
				{
					_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sOpMode"),
						"OPMode vorher=" + opMode + "; GetOpModeFromDevice(" + actions + ") ->DeviceMode=" + deviceMode,
						DeviceID, protocolType, 
						retval.ToString());
					// UpdateParaString in Update mode merges the new key/value pairs into the
					// existing opMode string.
					opMode = TSEnvironment.UpdateParaString(opMode, deviceMode, TSUpdateParaStringProcessingMode.Update);
					lastGetOpModeOk = DateTime.Now;
					_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sOpMode"),
						"OPMode hinterher=" + opMode,
						DeviceID, protocolType);
				}
			}
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sOpMode"),
					"GetOpModeFromDevice(" + actions + ")",
					DeviceID, protocolType, 
					retval.ToString(), 0);

			SetTerminalState(retval);


			SaveTerminalState();
			// Disconnects only if this method opened the connection.
			if(!wasConnected) DisConnect();
			return retval;
		}

		/// <summary>
		/// Fetches one booking: sends the booking request, and only reply code 15 with an Ok result
		/// is taken as a booking, which is then acknowledged. A reply of RET_EOF turns the result
		/// into Eof; any other reply becomes Error with a fixed message in inBuffer, and the reply
		/// text stays in inBuffer for the caller.
		/// </summary>
		protected override TSGetTEResult Get1TE()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks; 
			TSGetTEResult retval = TSGetTEResult.Error;

			string telegram = "";

			int ret = -100;
			int ret2 = -100;
			ret = sendOrder(ACXCmd.SCMD_REQ_BUCH, ref telegram, maxAttempts);
			retval = retGetTEResult(ret, telegram);
			// The literal 15 is compared with the raw reply code returned by sendOrder.
			if ((ret == 15) && (retval==TSGetTEResult.Ok))
			{
				telegram = "";
				// The acknowledgement is sent with a single attempt; sendOrder does not wait for a
				// reply to ACK or NAK.
				ret2 = sendOrder(ACXCmd.SCMD_ACK, ref telegram, 1);
				// Two pauses of 90 ms each, 180 ms in all, before the next request.
				SleepMilliSeconds();
				SleepMilliSeconds();
			}
			else if ((ret == (int)ACXRetCode.RET_EOF) && (retval == TSGetTEResult.Ok))
				retval = TSGetTEResult.Eof;
			else if (retval == TSGetTEResult.Ok)
			{
				inBuffer = "Falsches Antwortkommando erhalten";
				retval = TSGetTEResult.Error;
			}
			return retval;
		}

		/// <summary>
		/// Sends one card record already formatted in buffer and succeeds only when the reply code
		/// is RET_CODE_OK.
		/// </summary>
		protected override TSSetToDeviceResult Send1IDCard(string buffer)
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			TSSetToDeviceResult retval = TSSetToDeviceResult.Error;
			int ret = 0;
			// buffer is replaced by the reply text because sendOrder takes it by reference.
			ret = sendOrder(ACXCmd.SCMD_SEND_KARTE, ref buffer, maxAttempts);
			retval = retSetToDeviceResult(ret, buffer);
			if (retval==TSSetToDeviceResult.Ok && (ret==(int)ACXRetCode.RET_CODE_OK)==false)			
			{
				retval = TSSetToDeviceResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			return retval;
		}

		/// <summary>
		/// Resets the terminal to fixed default settings chosen by deviceType ("AC10" or "AC20"):
		/// device data, two access profiles, door count and door profiles, summer-time dates,
		/// holiday reference year, then clears all cards and installs a single wildcard card, and
		/// finally sets the clock. Each step after the first runs only while errors is 0, where
		/// errors holds the result enum cast to int and 0 is taken as success. Exceptions are
		/// logged and rethrown.
		/// </summary>
		protected override TSSetToDeviceResult ResetToDevice()
		{
			TSSetToDeviceResult retval = TSSetToDeviceResult.Error;
			// Starts at -100 so that, for a device type other than AC10 or AC20, none of the
			// guarded steps below run.
			int errors = -100;

			long startZeit	= DateTime.Now.Ticks;
			string strResult = "";
			string windowZugName = "Tuer1";
			string windowMeldname = "Alarmkontakt";
			string bwhwTyp = "";
			// long.ToString() writes this value in decimal, so 0x40C1 goes out as "16577" and
			// 0x40C3 as "16579".
			long basicSetting = 0x0000;

			DateTime now = System.DateTime.Now;
			// im folgenden wird der Terminaltyp ermittelt und 
			//           definiert Standardwerte gesendet 
			// basicSetting gibt an welche Standardwerte gesendet werden
			// Terminalreset
			logTele = "Start(" + this.getLogTime() + ")" + Environment.NewLine;
			try
			{
				// The type string must match exactly; any other value skips both default blocks
				// and leads to the error branch further down.
				if (deviceType.Equals("AC10"))	// AC10-Reset
				{
					basicSetting = 0x40C1;
					outBuffer = basicSetting.ToString().Trim() + " " + windowZugName +
						" " + windowMeldname;
					errors = (int)SetDeviceData();
					if (errors == 0)
					{
						// Two access profiles are announced before they are sent, matching the two
						// SetProfile calls below.
						outBuffer = "2";
						errors = (int)SetCountProfiles();
					}
					if (errors == 0)
					{
						// Each SetProfile call overwrites errors, so only the second profile's
						// result decides whether the next step runs.
						outBuffer = "0 0 {A.A.A.A.4096.1}";
						errors = (int)SetProfile();
						outBuffer = "1 1 {A.A.Y.A.6143.1}";
						errors = (int)SetProfile();

					}
					if (errors == 0)
					{
						outBuffer = "1";
						errors = (int)SetCountDoors();
					}
					if (errors == 0)
					{
						outBuffer = "0 30 5 ";
						outBuffer += "{A.A.A.A.0.0},{A.A.A.A.0.0},{A.A.A.A.0.0},{A.A.A.A.0.0},{A.A.A.A.0.0},{A.A.A.A.0.0}";
						errors = (int)SetDoorProfile();
					}
				}
				// The AC20 block differs from AC10 by a second door: a different second name, a
				// second entry in each profile and two door profiles.
				if (deviceType.Equals("AC20"))	// AC20-Reset
				{
					windowMeldname = "Tuer2";
					basicSetting = 0x40C3;
					outBuffer = basicSetting.ToString().Trim() + " " + windowZugName +
						" " + windowMeldname;
					errors = (int)SetDeviceData();
					if (errors == 0)
					{
						outBuffer = "2";
						errors = (int)SetCountProfiles();
					}
					if (errors == 0)
					{
						outBuffer = "0 0 {A.A.A.A.4096.1},{A.A.A.A.4096.32}";
						errors = (int)SetProfile();
						outBuffer = "1 1 {A.A.Y.A.6143.1},{A.A.Y.A.6143.32}";
						errors = (int)SetProfile();
					}
					if (errors == 0)
					{
						outBuffer = "2";
						errors = (int)SetCountDoors();
					}
					if (errors == 0)
					{
						outBuffer = "0 30 5 ";
						outBuffer += "{A.A.A.A.0.0},{A.A.A.A.0.0},{A.A.A.A.0.0},{A.A.A.A.0.0},{A.A.A.A.0.0},{A.A.A.A.0.0}";
						errors = (int)SetDoorProfile();
						outBuffer = "1 30 5 ";
						outBuffer += "{A.A.A.A.0.0},{A.A.A.A.0.0},{A.A.A.A.0.0},{A.A.A.A.0.0},{A.A.A.A.0.0},{A.A.A.A.0.0}";
						errors = (int)SetDoorProfile();
					}
				}
				// Clearing the switch dates comes before sending new ones, in the same order as
				// SendBaseDataToDevice.
				if (errors == 0)
				{
					outBuffer = "";
					errors = (int)SetDeviceClearSWChange();
				}
				if (errors==0)
				{
					outBuffer = "";
					errors = (int)SetDeviceSWChange();
				}
				if (errors == 0)
				{
					now = System.DateTime.Now;
					int year = now.Year;		// aktuelles Jahr an die Station senden, damit das die Gleichen sind. Das Jahr dient auch zur Berechnung der Zeumstellung
					// The reference year is the current year; its result is overwritten by the
					// holiday block count that follows, so only the count decides the next step.
					errors = (int)SetDeviceYearHoliday(year);
					// A count of "0" announces no holiday blocks, which leaves the terminal
					// without holidays.
					outBuffer = "0";
					errors = (int)SetCountHolidayBlocks();     
				}
				if (errors == 0)
				{
					outBuffer = "";
					// When clearing succeeds the stored card states are updated too, so the
					// database matches the now empty terminal.
					TSSetToDeviceResult res = SetDeviceClearCards();	// bisherige Cards im Terminal löschen
					if (res == TSSetToDeviceResult.Ok)
						DeviceData.IDCardSetStatesClearCards();
					// Wildcard fest definieren mit bestimmten Zutrittsprofil
					System.Data.DataTable dt = new System.Data.DataTable();
					DataColumn dtc = new System.Data.DataColumn();
					dtc.DataType = System.Type.GetType("System.String");
					dtc.MaxLength = 22;
					dtc.Caption = "CardCode";
					dtc.ColumnName = "CardCode";
					dt.Columns.Add(dtc);
					dtc = new DataColumn();
					dtc.DataType = System.Type.GetType("System.Int32");
					dtc.Caption = "AccessProfile";
					dtc.ColumnName = "AccessProfile";
					dt.Columns.Add(dtc);
					dtc = new DataColumn();
					dtc.DataType = System.Type.GetType("System.String");
					dtc.MaxLength = 50;
					dtc.Caption = "Description";
					dtc.ColumnName = "Description";
					dt.Columns.Add(dtc);
					dtc = new DataColumn();
					dtc.DataType = System.Type.GetType("System.Int32");
					dtc.Caption = "ValidityNow";
					dtc.ColumnName = "ValidityNow";
					dt.Columns.Add(dtc);
					dtc = new DataColumn();
					dtc.DataType = System.Type.GetType("System.Int32");
					dtc.Caption = "PermAccessRepeat";
					dtc.ColumnName = "PermAccessRepeat";
					dt.Columns.Add(dtc);
					// The table exists only to give datagrammer.BuildCard a row in the shape it
					// expects; PermAccessRepeat is left unset in the row.
					DataRow dr = dt.NewRow();
					dr["CardCode"] = "??????????";
					dr["Description"] = "Wildcard";
					dr["AccessProfile"] = 1;
					dr["ValidityNow"] = 1;
					string dummy = String.Empty;
					outBuffer = "";
					// The card telegram is built in the format for the current firmwareVersion;
					// the last output argument is not used here.
					outBuffer = datagrammer.BuildCard(dr, firmwareVersion, Teletype.CardWithCardcode, out dummy);
					// Send1IDCard returns the result enum; cast to int, 0 counts as success.
					errors = (int)Send1IDCard(outBuffer);
					if (errors==0)
						_SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
							TSEnvironment.ResMgr.GetString("sSendIDCards"),
							"Wildcard immer zutrittsberechtigt! Cardcode=" + dr["CardCode"].ToString() + "; CardTele=" + outBuffer + ")",
							DeviceID, protocolType, 
							TSSetToDeviceResult.Ok.ToString());
					else
						_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
							TSEnvironment.ResMgr.GetString("sSendIDCards"),
							"Cardcode=" + dr["CardCode"].ToString() + "; CardTele=" + outBuffer + ")",
							DeviceID, protocolType, 
							TSSetToDeviceResult.Error.ToString());
				}
				// ResetLastCompleteOk and the reset log file are only written when every step so
				// far succeeded.
				if (errors==0)
				{
					ResetLastCompleteOk = DateTime.Now;
					LogSentData(logTele + "Ende" + Environment.NewLine, TSTerminal.EnumSendLogFilenameType.Reset, TSTerminal.logwriteMode.Create);
				}
				outBuffer = "";
				// The clock is set even after earlier failures, and its result is added to errors,
				// so any non-zero result makes the reset count as failed.
				errors += (int)SetTimeToDevice();
				// An unknown device type is always reported as Error, even when only the clock
				// step ran and succeeded.
				if (!deviceType.Equals("AC10") && !deviceType.Equals("AC20"))
				{
					strResult += "Gerät ist weder AC10 noch AC20.";
					_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sTerminalReset"),
						"Gerät ist weder AC10 noch AC20.",
						DeviceID, protocolType, 
						retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
					retval = TSSetToDeviceResult.Error;
				}
				else if (errors==0)
				{
					retval = TSSetToDeviceResult.Ok;
					_SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sTerminalReset"),
						"Terminalreset ausgeführt. Standardparametrierung wurde gesendet.",
						DeviceID, protocolType, 
						retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
				}
				else
					_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sTerminalReset"),
						"Fehler beim Reset. " + strResult,
						DeviceID, protocolType, 
						retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			}
			catch (Exception ex)
			{
				_SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sTerminalReset"),
					ex.ToString(),
					DeviceID, protocolType, 
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
				throw;
			}

			return retval;
		}

		/// <summary>
		/// Fixed pause of 90 ms between telegrams.
		/// </summary>
		protected override void SleepMilliSeconds()
		{
			System.Threading.Thread.Sleep(90);
		}

		protected override bool RefreshPresence()
		{
			// ACX-Hardware macht bei der Kommunikation keine ungerechtfertigten direkten oder indirekten Beeps
			return true;
		}

		/// <summary>
		/// Reads the single device record from the database and fills type, protocol, connection
		/// type, group, bus address, IP address and port, serial and connection parameters, log
		/// mode, time zone offset and summer-time mode. Returns true only if the whole row was
		/// read; on an exception the fields set before it keep their new values and the error is
		/// logged.
		/// </summary>
		protected bool GetDevicePara()
		{
			bool retval = false;
			// Tables[0] is read directly, so the query must return at least one table.
			System.Data.DataTable dt = this._DeviceData.GetDeviceParaFromDB().Tables[0];
			if (dt != null)
			{
				if (dt.Rows.Count>0)
				{
					try
					{
						DataRow dataRow = dt.Rows[0];	// es ist nur 1 Datensatz vorhanden

						// DeviceType is not null-checked; ResetToDevice later compares this
						// trimmed value against "AC10" and "AC20".
						DeviceType = Convert.ToString(dataRow["DeviceType"]).Trim();
						if (!dataRow.IsNull("Protocol"))
							protocolType = Convert.ToString(dataRow["Protocol"]).Trim();
						if (!dataRow.IsNull("ConnectionType"))
							connectionType = Convert.ToInt32(dataRow["ConnectionType"]);
						// Runs after ConnectionType is read, so the port type follows the stored
						// value, or stays from the default of 1 when the column is null.
						ParseConnectionType();
						tGroup = Convert.ToInt32(dataRow["TGroup"]);
						if (!dataRow.IsNull("DeviceAdress"))
						{
							string adress = Convert.ToString(dataRow["DeviceAdress"]).Trim();
							// The address is stored as hexadecimal text: "1A" becomes 26 and "09"
							// becomes 9.
							deviceAdress = Convert.ToInt32(adress, 16);
						}
						if (!dataRow.IsNull("IPAdress"))
						{
							ipAdress = Convert.ToString(dataRow["IPAdress"]).Trim();
							// The last colon is taken, so a value ending in ":4001" sets ipPort to
							// 4001 and keeps only the part before it as the address. A colon at
							// position 0 is ignored, and a trailing colon with no digits is cut
							// off while the port stays unchanged.
							int dpIndex = ipAdress.LastIndexOf(':');    // evtl eine angehängte Portnummer bei der IP-Adresse berücksichtigen
							if (dpIndex > 0)
							{
								if (ipAdress.Length > dpIndex + 1)
									ipPort = Convert.ToInt32(ipAdress.Substring(dpIndex + 1));
								ipAdress = ipAdress.Substring(0, dpIndex);
							}
						}
						if (!dataRow.IsNull("SerialPortPara"))
						{
							serialPortPara = Convert.ToString(dataRow["SerialPortPara"]).Trim();
							ParseSerialPortPara();
						}
						if (!dataRow.IsNull("ConnectionPara"))
						{
							connectionPara = Convert.ToString(dataRow["ConnectionPara"]).Trim();
							ParseConnectionPara();
						}

						// Native logging stays off unless getDeviceLogMode returns exactly 1.
						LogMode = ACXLogMode.None;
						int cfgdllLogMode = getDeviceLogMode(dataRow);
						if (cfgdllLogMode == 1)
							LogMode = ACXLogMode.LogAndDebugLogWithoutConsole;
						_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
							TSEnvironment.ResMgr.GetString("sDebug"),
							"DeviceLogMode=" + LogMode.ToString(),
							DeviceID, protocolType);

						// Offset and summer-time mode feed the device-time computation used by
						// SetTimeToDevice.
						if (!dataRow.IsNull("GlobalTimeZone"))
							globalTimeZoneOffSet = Convert.ToInt32(dataRow["GlobalTimeZone"]);
						if (!dataRow.IsNull("SummerTimeChangeMode"))
							summerTimeChangeMode = (TSSummerTimeChangeModes)Convert.ToInt32(dataRow["SummerTimeChangeMode"]);

						retval = true;
					}
					catch (Exception ex)
					{
						_SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
							TSEnvironment.ResMgr.GetString("sException"),
							"Fehler beim Lesen aus Datenbank. " + ex.ToString(),
							DeviceID, protocolType);
					}
				}
			}
			else
			{
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sNoData"),
					"Geräteparameter. SQL-Abfrage lieferte keine Ergebnisse",
					DeviceID, protocolType);
			}
			return retval;
		}

		/// <summary>
		/// Always returns true, so a missing device licence never stops communication.
		/// </summary>
		protected override bool TerminalLicenceExceptionHandling()
		{
			// ACX hat keine Lizensierung, wenn die Gerätelizensierung im Base_Deviceconfig noch nicht durchgeführt ist, dann ist das nicht weiter tragisch
			return true;
		}

		/// <summary>
		/// Requests the terminal clock; on success inBuffer holds the time text that
		/// GetOpModeFromDevice parses with datePattern.
		/// </summary>
		private TSGetTEResult GetDeviceTime()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks; 
			string outb = "";
			TSGetTEResult retval = TSGetTEResult.Error;
			int ret = -100;
			// An empty buffer is sent because the request carries no payload.
			ret = sendOrder(ACXCmd.SCMD_REQ_TIME, ref outb, maxAttempts);
			retval = retGetTEResult(ret, outb);
			// Only the RET_TIME reply counts; any other code becomes Error with a fixed message in
			// inBuffer, replacing the reply text.
			if (ret!=(int)ACXRetCode.RET_TIME)			
			{
				retval = TSGetTEResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSGetTEResult.Ok || retval==TSGetTEResult.Eof)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sDebug"),
					"Gerätezeit: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sError"),
					"Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Requests the firmware version with the same checks as GetVersion, but logs under the
		/// debug resource text.
		/// </summary>
		private TSGetTEResult GetDeviceVersion()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks; 
			string outb = "";
			TSGetTEResult retval = TSGetTEResult.Error;
			int ret = -100;
			ret = sendOrder(ACXCmd.SCMD_REQ_VERSION, ref outb, maxAttempts);
			retval = retGetTEResult(ret, outb);
			if (ret!=(int)ACXRetCode.RET_VERSION)			
			{
				retval = TSGetTEResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSGetTEResult.Ok || retval==TSGetTEResult.Eof)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sDebug"),
					"Geräteversion: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sError"),
					"Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Asks for the number of stored bookings; GetOpModeFromDevice also uses this telegram as
		/// its connection check.
		/// </summary>
		private TSGetTEResult GetCountBookings()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks; 
			string outb = "";
			TSGetTEResult retval = TSGetTEResult.Error;
			int ret = -100;
			ret = sendOrder(ACXCmd.SCMD_REQ_ANZ_BUCH, ref outb, maxAttempts);
			retval = retGetTEResult(ret, outb);
			if (ret!=(int)ACXRetCode.RET_ANZ_BUCH)			
			{
				retval = TSGetTEResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSGetTEResult.Ok || retval==TSGetTEResult.Eof)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sDebug"),
					"Anzahl Buchungen: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sError"),
					"Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Asks for the number of access profiles; it returns the result without writing a log
		/// entry.
		/// </summary>
		private TSGetTEResult GetCountProfiles()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks; 
			string outb = "";
			TSGetTEResult retval = TSGetTEResult.Error;
			int ret = -100;
			ret = sendOrder(ACXCmd.SCMD_REQ_ANZ_PROFILE, ref outb, maxAttempts);
			retval = retGetTEResult(ret, outb);
			if (ret!=(int)ACXRetCode.RET_ANZ_PROFILE)			
			{
				retval = TSGetTEResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			return retval;
		}

		/// <summary>
		/// Sends the access-profile count taken from OutBuffer; it must precede the SetProfile
		/// calls that send the profiles themselves.
		/// </summary>
		private TSSetToDeviceResult SetCountProfiles()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit		= DateTime.Now.Ticks;
			string	outb			= "";
			TSSetToDeviceResult	retval	= TSSetToDeviceResult.Error;
			int ret = 0;
			// Copied into a local because sendOrder replaces the argument with the reply text,
			// which keeps OutBuffer intact for the log lines.
			outb = OutBuffer;
			ret = sendOrder(ACXCmd.SCMD_SEND_ANZ_PROFILE, ref outb, maxAttempts);
			retval = retSetToDeviceResult(ret, outb);
			if (retval==TSSetToDeviceResult.Ok && (ret==(int)ACXRetCode.RET_CODE_OK)==false)			
			{
				retval = TSSetToDeviceResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSSetToDeviceResult.Ok)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Anzahl Zutrittsprofile senden.",
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Anzahl Zutrittsprofile SendeBuffer: " + outBuffer + "; Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Requests one access profile; the profile selection is taken from OutBuffer, and the
		/// reply lands in inBuffer.
		/// </summary>
		private TSGetTEResult GetProfile()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks; 
			string outb = "";
			outb = OutBuffer;
			TSGetTEResult retval = TSGetTEResult.Error;
			int ret = -100;
			ret = sendOrder(ACXCmd.SCMD_REQ_PROFIL, ref outb, maxAttempts);
			retval = retGetTEResult(ret, outb);
			if (ret!=(int)ACXRetCode.RET_PROFIL)			
			{
				retval = TSGetTEResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSGetTEResult.Ok || retval==TSGetTEResult.Eof)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sDebug"),
					"Profil: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sError"),
					"SendeBuffer: " + outBuffer + "; Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Sends one access-profile telegram from OutBuffer and requires RET_CODE_OK in reply.
		/// </summary>
		private TSSetToDeviceResult SetProfile()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit		= DateTime.Now.Ticks;
			string	outb			= "";
			TSSetToDeviceResult	retval	= TSSetToDeviceResult.Error;
			int ret = 0;
			outb = OutBuffer;
			ret = sendOrder(ACXCmd.SCMD_SEND_PROFIL, ref outb, maxAttempts);
			retval = retSetToDeviceResult(ret, outb);
			if (retval==TSSetToDeviceResult.Ok && (ret==(int)ACXRetCode.RET_CODE_OK)==false)			
			{
				retval = TSSetToDeviceResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSSetToDeviceResult.Ok)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Zutrittsprofil senden.",
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Zutrittsprofil SendeBuffer: " + outBuffer + "; Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Asks for the number of doors; only a RET_ANZ_TUEREN reply is accepted.
		/// </summary>
		private TSGetTEResult GetCountDoors()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks; 
			string outb = "";
			TSGetTEResult retval = TSGetTEResult.Error;
			int ret = -100;
			ret = sendOrder(ACXCmd.SCMD_REQ_ANZ_TUEREN, ref outb, maxAttempts);
			retval = retGetTEResult(ret, outb);
			if (ret!=(int)ACXRetCode.RET_ANZ_TUEREN)			
			{
				retval = TSGetTEResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSGetTEResult.Ok || retval==TSGetTEResult.Eof)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sDebug"),
					"Türanzahl: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sError"),
					"Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Sends the door count from OutBuffer; it must precede the SetDoorProfile calls.
		/// </summary>
		private TSSetToDeviceResult SetCountDoors()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit		= DateTime.Now.Ticks;
			string	outb			= "";
			TSSetToDeviceResult	retval	= TSSetToDeviceResult.Error;
			int	ret = 0;
			outb = OutBuffer;
			ret = sendOrder(ACXCmd.SCMD_SEND_ANZ_TUEREN, ref outb, maxAttempts);
			retval = retSetToDeviceResult(ret, outb);
			if (retval == TSSetToDeviceResult.Ok && (ret == (int)ACXRetCode.RET_CODE_OK) == false)
			{
				retval = TSSetToDeviceResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval == TSSetToDeviceResult.Ok)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Türanzahl senden.",
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"SendeBuffer: " + outBuffer + "; Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Requests one door profile; the profile number is sent as decimal text, e.g. 1 becomes
		/// "1".
		/// </summary>
		private TSGetTEResult GetDoorProfile(int profileNr)
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks; 
			string outb = "";
			// outb keeps the request text for the error log below, since OutBuffer is not used
			// here.
			outb = profileNr.ToString();
			TSGetTEResult retval = TSGetTEResult.Error;
			int ret = -100;
			ret = sendOrder(ACXCmd.SCMD_REQ_TUERPROFIL, ref outb, maxAttempts);
			retval = retGetTEResult(ret, outb);
			if (ret!=(int)ACXRetCode.RET_TUERPROFIL)			
			{
				retval = TSGetTEResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSGetTEResult.Ok || retval==TSGetTEResult.Eof)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sDebug"),
					"Türprofil: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sError"),
					"SendeBuffer: " + outb + "; Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Sends one door-profile telegram from OutBuffer and requires RET_CODE_OK.
		/// </summary>
		private TSSetToDeviceResult SetDoorProfile()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit		= DateTime.Now.Ticks;
			string	outb			= "";
			TSSetToDeviceResult	retval	= TSSetToDeviceResult.Error;
			int ret = 0;
			outb = OutBuffer;
			ret = sendOrder(ACXCmd.SCMD_SEND_TUERPROFIL, ref outb, maxAttempts);
			retval = retSetToDeviceResult(ret, outb);
			if (retval==TSSetToDeviceResult.Ok && (ret==(int)ACXRetCode.RET_CODE_OK)==false)			
			{
				retval = TSSetToDeviceResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSSetToDeviceResult.Ok)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Türprofile senden.",
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Türprofile SendeBuffer: " + outBuffer + "; Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Requests the firmware version, used by GetOpModeFromDevice; on success inBuffer holds
		/// the version text.
		/// </summary>
		private TSGetTEResult GetVersion()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks; 
			string outb = "";
			TSGetTEResult retval = TSGetTEResult.Error;
			int ret = -100;
			// Logged before the request is sent, so retval still shows Error and the elapsed time
			// is near zero.
			_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
				TSEnvironment.ResMgr.GetString("sOpMode"),
				"GetVersion",
				DeviceID, protocolType,
				retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			ret = sendOrder(ACXCmd.SCMD_REQ_VERSION, ref outb, maxAttempts);
			retval = retGetTEResult(ret, outb);
			if (ret!=(int)ACXRetCode.RET_VERSION)			
			{
				retval = TSGetTEResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSGetTEResult.Ok || retval==TSGetTEResult.Eof)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sOpMode"),
					"Geräteversion: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sOpMode"),
					"Kommando=" + ACXCmd.SCMD_REQ_VERSION + "; Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Asks for the number of holiday blocks; only a RET_ANZ_FEIERTAGSBLOECKE reply is
		/// accepted.
		/// </summary>
		private TSGetTEResult GetCountHolidayBlocks()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks; 
			string outb = "";
			TSGetTEResult retval = TSGetTEResult.Error;
			int ret = -100;
			ret = sendOrder(ACXCmd.SCMD_REQ_ANZ_FEIERTAGSBLOECKE, ref outb, maxAttempts);
			retval = retGetTEResult(ret, outb);
			if (ret!=(int)ACXRetCode.RET_ANZ_FEIERTAGSBLOECKE)			
			{
				retval = TSGetTEResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSGetTEResult.Ok || retval==TSGetTEResult.Eof)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sDebug"),
					"Anzahl Feiertagsblöcke: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sError"),
					"Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Sends the holiday-block count from OutBuffer; it must precede the SetHoliday calls.
		/// </summary>
		private TSSetToDeviceResult SetCountHolidayBlocks()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit		= DateTime.Now.Ticks;
			string	outb			= "";
			TSSetToDeviceResult	retval	= TSSetToDeviceResult.Error;
			int ret = 0;
			outb = OutBuffer;
			ret = sendOrder(ACXCmd.SCMD_SEND_ANZ_FEIERTAGSBLOECKE, ref outb, maxAttempts);
			retval = retSetToDeviceResult(ret, outb);
			if (retval==TSSetToDeviceResult.Ok && (ret==(int)ACXRetCode.RET_CODE_OK)==false)			
			{
				retval = TSSetToDeviceResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSSetToDeviceResult.Ok)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Anzahl Feiertagsblöcken senden.",
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Anzahl Feiertagsblöcke SendeBuffer: " + outBuffer + "; Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Requests holiday data selected by OutBuffer; the reply lands in inBuffer.
		/// </summary>
		private TSGetTEResult GetHoliday()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks; 
			string outb = "";
			outb = OutBuffer;
			TSGetTEResult retval = TSGetTEResult.Error;
			int ret = -100;
			ret = sendOrder(ACXCmd.SCMD_REQ_FEIERTAG, ref outb, maxAttempts);
			retval = retGetTEResult(ret, outb);
			if (ret!=(int)ACXRetCode.RET_FEIERTAG)			
			{
				retval = TSGetTEResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSGetTEResult.Ok || retval==TSGetTEResult.Eof)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sDebug"),
					"Feiertage: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sError"),
					"Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Sends one holiday block from OutBuffer and requires RET_CODE_OK.
		/// </summary>
		private TSSetToDeviceResult SetHoliday()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit		= DateTime.Now.Ticks;
			string	outb			= "";
			TSSetToDeviceResult	retval	= TSSetToDeviceResult.Error;
			int ret = 0;
			outb = OutBuffer;
			ret = sendOrder(ACXCmd.SCMD_SEND_FEIERTAG, ref outb, maxAttempts);
			retval = retSetToDeviceResult(ret, outb);
			if (retval==TSSetToDeviceResult.Ok && (ret==(int)ACXRetCode.RET_CODE_OK)==false)			
			{
				retval = TSSetToDeviceResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSSetToDeviceResult.Ok)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Feiertage senden.",
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Feiertage SendeBuffer: " + outBuffer + "; Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Requests the device data block; only a RET_GERAETEDATA reply is accepted.
		/// </summary>
		private TSGetTEResult GetDeviceData()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks; 
			string outb = "";
			TSGetTEResult retval = TSGetTEResult.Error;
			int ret = -100;
			ret = sendOrder(ACXCmd.SCMD_REQ_GERAETEDATA, ref outb, maxAttempts);
			retval = retGetTEResult(ret, outb);
			if (ret!=(int)ACXRetCode.RET_GERAETEDATA)			
			{
				retval = TSGetTEResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSGetTEResult.Ok || retval==TSGetTEResult.Eof)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sDebug"),
					"Gerätedaten: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sError"),
					"Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Sends the device data telegram from OutBuffer and logs the sent text at message level on
		/// success, or together with the reply on failure.
		/// </summary>
		private TSSetToDeviceResult SetDeviceData()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit		= DateTime.Now.Ticks;
			string	outb			= "";
			TSSetToDeviceResult	retval	= TSSetToDeviceResult.Error;
			int ret = 0;
			outb = OutBuffer;
			ret = sendOrder(ACXCmd.SCMD_SEND_GERAETEDATA, ref outb, maxAttempts);
			retval = retSetToDeviceResult(ret, outb);
			if (retval==TSSetToDeviceResult.Ok && (ret==(int)ACXRetCode.RET_CODE_OK)==false)			
			{
				retval = TSSetToDeviceResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSSetToDeviceResult.Error)
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"SendeBuffer: " + outBuffer + "; Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"SendeBuffer: " + outBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Asks for the number of stored cards, used by GetOpModeFromDevice for the IDCardCount
		/// value.
		/// </summary>
		private TSGetTEResult GetCountCards()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks; 
			string outb = "";
			TSGetTEResult retval = TSGetTEResult.Error;
			int ret = -100;
			ret = sendOrder(ACXCmd.SCMD_REQ_ANZ_KARTEN, ref outb, maxAttempts);
			retval = retGetTEResult(ret, outb);
			if (ret!=(int)ACXRetCode.RET_ANZ_KARTEN)			
			{
				retval = TSGetTEResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSGetTEResult.Ok || retval==TSGetTEResult.Eof)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sDebug"),
					"Kartenanzahl: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sError"),
					"Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Requests one card selected by OutBuffer; it logs only on failure, not for each card
		/// read.
		/// </summary>
		private TSGetTEResult GetCard()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks; 
			string outb = "";
			outb = OutBuffer;
			TSGetTEResult retval = TSGetTEResult.Error;
			int ret = -100;
			ret = sendOrder(ACXCmd.SCMD_REQ_KARTE, ref outb, maxAttempts);
			retval = retGetTEResult(ret, outb);
			if (ret!=(int)ACXRetCode.RET_KARTE)			
			{
				retval = TSGetTEResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			// Both Ok and Eof count as success, so reaching the end of the card list does not
			// produce an error entry.
			if (retval!=TSGetTEResult.Ok && retval!=TSGetTEResult.Eof)
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sError"),
					"SendeBuffer: " + outb + "; Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Deletes all cards in the terminal by sending the card-count command with an empty
		/// buffer, and requires RET_CODE_OK in reply.
		/// </summary>
		private TSSetToDeviceResult SetDeviceClearCards()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit		= DateTime.Now.Ticks;
			// The reply timeout is raised tenfold for this command, e.g. 1500 ms becomes 15000 ms,
			// because clearing may take longer than a normal reply.
			ACXDLL.SetParameter(connectionHandle, timeOut * 10); //evtl. verlängerte TelegrammTimeOut zum löschen
			string	outb			= "";
			TSSetToDeviceResult	retval	= TSSetToDeviceResult.Error;
			// Unlike the other Set helpers, the payload is empty and OutBuffer is not read.
			int ret = sendOrder(ACXCmd.SCMD_SEND_ANZ_KARTEN, ref outb, maxAttempts);
			retval = retSetToDeviceResult(ret, outb);
			if (retval == TSSetToDeviceResult.Ok && (ret == (int)ACXRetCode.RET_CODE_OK) == false)
			{
				retval = TSSetToDeviceResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval == TSSetToDeviceResult.Ok)
				_SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendIDCards"),
					"Alle IDCards im Terminal gelöscht.",
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendIDCards"),
					ACXCmd.SCMD_SEND_ANZ_KARTEN + " SendeBuffer: " + outb + "; Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			// The normal timeout is restored on every path that returns, whatever the result of
			// the clear command.
			ACXDLL.SetParameter(connectionHandle, timeOut);
			return retval;
		}

		/// <summary>
		/// Deletes all summer/winter switch dates in the terminal; must run before
		/// SetDeviceSWChange so that only the new dates remain.
		/// </summary>
		private TSSetToDeviceResult SetDeviceClearSWChange()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit		= DateTime.Now.Ticks;
			string	outb			= "";
			int ret = sendOrder(ACXCmd.SCMD_CLEAR_SWUMSCHALTUNG, ref outb, maxAttempts);
			TSSetToDeviceResult	retval = retSetToDeviceResult(ret, outb);
			if (retval==TSSetToDeviceResult.Ok && (ret==(int)ACXRetCode.RET_CODE_OK)==false)			
			{
				retval = TSSetToDeviceResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSSetToDeviceResult.Ok)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Sommer-/Winterzeitumschaltung löschen.",
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Sommer-/Winterzeitumschaltung löschen fehlgeschlagen. Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Sends the summer-time switch dates for the current year and the next three years, one
		/// telegram per year, and stops after the first year that does not return Ok. Each payload
		/// holds the start date, the end date and the hour shift taken from CreateDaylightTime for
		/// that year.
		/// </summary>
		private TSSetToDeviceResult SetDeviceSWChange()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit		= DateTime.Now.Ticks;
			TSSetToDeviceResult	retval = TSSetToDeviceResult.Ok;
			string outb			= "";
			int retCode = 0;
			int errors = 0;
			System.Globalization.DaylightTime ds;
			DateTime systemzeit = DateTime.Now;

			logTele = "Start(" + this.getLogTime() + ")" + Environment.NewLine;
			// yearCount runs from 0 to 3, so four years are sent when all succeed.
			for (int yearCount = 0; yearCount <= 3 && retval == TSSetToDeviceResult.Ok; yearCount++)		// diese Prozedur muss für jedes Jahr ausgeführt werden
			{

				outb = "";
				systemzeit = DateTime.Now;
				// AddYears moves from today's date, e.g. yearCount 2 gives the year after next.
				systemzeit = systemzeit.AddYears(yearCount);			// die Anzahl der Jahre dazugezählt
				ds = CreateDaylightTime(systemzeit.Year);
				// The shift is the whole hours of Delta, e.g. a one-hour summer time sends "1".
				outb = ds.Start.ToString("dd.MM.yyyy") + " " +
				ds.End.ToString("dd.MM.yyyy") + " " +
				ds.Delta.Hours.ToString();
				retCode = sendOrder(ACXCmd.SCMD_SEND_SWUMSCHALTUNG, ref outb, maxAttempts);
				retval = retSetToDeviceResult(retCode, outb);
				// The error counter rises when a reply arrives with a code other than
				// RET_CODE_OK or when no valid reply arrives; the loop condition ends the run
				// after any non-Ok year.
				if (retval == TSSetToDeviceResult.Ok && (retCode == (int)ACXRetCode.RET_CODE_OK) == false)
				{
					errors++;
					retval = TSSetToDeviceResult.Error;
					inBuffer = "Falsches Antwortkommando erhalten";
				}
				else if (retval == TSSetToDeviceResult.Ok)
					LogSentData(logTele + "Ende" + Environment.NewLine, TSTerminal.EnumSendLogFilenameType.Base);
				else
					errors++;
			}
			if (errors > 0)
			{
				retval = TSSetToDeviceResult.Error;
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Sommer/Winterzeit. LetzterSendeBuffer: " + outb + "; LetzterEmpfangsbuffer: " + inBuffer + "; Fehler:" + errors.ToString(),
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit) / 10000);
			}
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Sommer-/Winterzeitumschaltung senden.",
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit) / 10000);
			return retval;
		}

		/// <summary>
		/// Asks for the holiday reference year stored in the terminal.
		/// </summary>
		private TSGetTEResult GetDeviceYearHoliday()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks; 
			string outb = "";
			TSGetTEResult retval = TSGetTEResult.Error;
			int ret = -100;
			ret = sendOrder(ACXCmd.SCMD_REQ_BEZUGSJAHR_FT, ref outb, maxAttempts);
			retval = retGetTEResult(ret, outb);
			if (ret!=(int)ACXRetCode.RET_BEZUGSJAHR_FT)			
			{
				retval = TSGetTEResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSGetTEResult.Ok || retval==TSGetTEResult.Eof)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sDebug"),
					"Bezugsjahr: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sError"),
					"Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Sends the current year as the holiday reference year.
		/// </summary>
		private TSSetToDeviceResult SetDeviceYearHoliday()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");
			return SetDeviceYearHoliday(DateTime.Now.Year);
		}
		/// <summary>
		/// Sends the given year as the holiday reference year; the holiday blocks sent afterwards
		/// are built for this same year.
		/// </summary>
		private TSSetToDeviceResult SetDeviceYearHoliday(int year)
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit		= DateTime.Now.Ticks;
			string	outb			= "";
			// Sent as plain decimal text of four digits for current years.
			outb = year.ToString();		// aktuelles Jahr
			int ret = sendOrder(ACXCmd.SCMD_SEND_BEZUGSJAHR_FT, ref outb, maxAttempts);
			TSSetToDeviceResult	retval = retSetToDeviceResult(ret, outb);
			if (retval==TSSetToDeviceResult.Ok && (ret==(int)ACXRetCode.RET_CODE_OK)==false)			
			{
				retval = TSSetToDeviceResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSSetToDeviceResult.Ok)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Bezugsjahr: " + outb,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"SendeBuffer: " + outb + "; Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Sends card parameters from OutBuffer and requires RET_CODE_OK.
		/// </summary>
		private TSSetToDeviceResult SetDeviceCardParameter()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks;
			string	outb	= "";
			outb = OutBuffer;
			int ret = sendOrder(ACXCmd.SCMD_SEND_KARTENPARAMETER, ref outb, maxAttempts);
			TSSetToDeviceResult	retval = retSetToDeviceResult(ret, outb);
			if (retval==TSSetToDeviceResult.Ok && (ret==(int)ACXRetCode.RET_CODE_OK)==false)			
			{
				retval = TSSetToDeviceResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSSetToDeviceResult.Ok)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendIDCards"),
					"SendBuffer: " + outb,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendIDCards"),
					"SendeBuffer: " + outBuffer + "; Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Sends a time-line telegram from OutBuffer and requires RET_CODE_OK.
		/// </summary>
		private TSSetToDeviceResult SetDeviceTimeLine()
		{
			if (this.Disposed)
				throw new Exception("ACXDevice-Objekt disposed. Methode kann nicht ausgeführt werden.");

			long startZeit	= DateTime.Now.Ticks;
			string	outb	= "";
			outb = OutBuffer;
			int ret = sendOrder(ACXCmd.SCMD_SEND_ZEITLINIE, ref outb, maxAttempts);
			TSSetToDeviceResult	retval = retSetToDeviceResult(ret, outb);
			if (retval==TSSetToDeviceResult.Ok && (ret==(int)ACXRetCode.RET_CODE_OK)==false)			
			{
				retval = TSSetToDeviceResult.Error;
				inBuffer = "Falsches Antwortkommando erhalten";
			}
			if (retval==TSSetToDeviceResult.Ok)
				_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sDebug"),
					"SendeBuffer: " + outBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sError"),
					"SendeBuffer: " + outBuffer + "; Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Reads key/value settings from connectionPara: a non-empty "ModemInit" value switches the
		/// port to SerialModem, and an "Rts" value of 1 turns RTS on while any other number turns
		/// it off. A null or blank string changes nothing, and a non-numeric Rts value throws,
		/// which is caught and logged.
		/// </summary>
		private void ParseConnectionPara()
		{
			if (connectionPara != null && !connectionPara.Trim().Equals(""))
			{
				try
				{
					// 1) Wenn Modeminitstring vorhanden dann Modem
					modemConnectString = TSEnvironment.GetKeyValue("ModemInit", connectionPara);
					// This overrides any port type chosen from the connection-type bits.
					if (!modemConnectString.Equals(""))
						portType = ACXPortType.SerialModem;
					// 2) Rts - Ein/Ausschalten					
					string rts = TSEnvironment.GetKeyValue("Rts", connectionPara);
					if (!string.IsNullOrEmpty(rts))
					{
						// Missing keys leave rtsMode as it was, which the constructors set to
						// RtsOff.
						if (Convert.ToInt32(rts)==1) rtsMode = TSRtsMode.RtsOn;
						else rtsMode = TSRtsMode.RtsOff;
					}

				}
				catch (Exception ex)
				{
					_SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sException"),
						"ConnectionPara=" + connectionPara + "; " + ex.ToString(),
						DeviceID, protocolType);
				}
			}
		}

		/// <summary>
		/// Picks the port type from the connection-type bits, checking bit 0 first, then bit 1,
		/// then bit 3; the first set bit wins. E.g. 3 gives IPSocket, 10 gives Serial, 8 gives
		/// SerialModem and 4 leaves None.
		/// </summary>
		private void ParseConnectionType()
		{
			portType = ACXPortType.None;
			string ct = Convert.ToString(connectionType, 2);
			// 1) Ethernet
			if ((connectionType & 1) > 0)
			{
				// Each match returns at once, so the checks after it are not reached.
				portType = ACXPortType.IPSocket;
				return;
			}
			// 2) Serial
			if ((connectionType & 2) > 0)
			{
				portType = ACXPortType.Serial;
				return;
			}
			// 8) SerialModem
			if ((connectionType & 8) > 0)
			{
				portType = ACXPortType.SerialModem;
				return;
			}
		}

		/// <summary>
		/// Splits serialPortPara of the form "COMn:baud,parity,data,stop" into comPort, baud,
		/// parity, dataBits and stopBits. E.g. "COM3:9600,n,8,1" gives comPort 3, baud 9600, parity
		/// false, dataBits 8 and stopBits 1. Any parse failure is caught and logged, and fields set
		/// before it keep their values.
		/// </summary>
		private void ParseSerialPortPara()
		{
			if (serialPortPara != null && !serialPortPara.Trim().Equals(""))
			{
				try
				{
					// IndexOf returns -1 when there is no colon; Substring(0) then makes s1 the
					// whole string.
					int sp = serialPortPara.IndexOf(":");			// 1. ':' -> comPort
					string s1 = serialPortPara.Substring(sp + 1);	// Rest nach comPort>baud
					// The port number is read from character 3 up to the colon, so the text before
					// it must be exactly a three-character prefix plus digits.
					if (sp>0)	// Comnummer am Anfang von serialPortPara vorhanden
						comPort = Convert.ToInt32(serialPortPara.Substring(3, sp - 3));
					else
					{
						// Without a leading port number comPort becomes 0 and the remaining fields
						// are still parsed from the whole string.
						comPort = 0;
						_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
							TSEnvironment.ResMgr.GetString("sError"),
							"COM-Port nicht am Beginn von serialPortPara" + serialPortPara + " gefunden.",
							DeviceID, protocolType);
					}
					char[] komma = new char[] {','};
					// At least four comma-separated fields are needed; fewer raise an index
					// exception that lands in the catch.
					string[] s2 = s1.Split(komma);					// danach nach jedem , String in s2 schreiben
					baud = Convert.ToInt32(s2[0]);					// 0. baud
					// Only "n" in either case means no parity; every other value sets parity to
					// true.
					if (s2[1].ToLower().Equals("n"))				// 1. parity => 1-Ja, 0-Nein
						parity = false;
					else 
						parity = true;
					dataBits = Convert.ToInt32(s2[2]);				// 2. Datenbit
					stopBits = Convert.ToInt32(s2[3]);				// 3. Stopbit
				}
				catch (Exception ex)
				{
					_SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sException"),
						"SerialPortPara=" + serialPortPara + "; " + ex.ToString(),
						DeviceID, protocolType);
				}
			}
		}

		/// <summary>
		/// Loads the access profiles from the database, turns them into telegrams with the
		/// datagrammer, sends their count and then each profile in order. An empty table returns
		/// Error at once; a failed count skips all profiles, and each failed profile adds one to
		/// errors, so the result is Error whenever any telegram failed.
		/// </summary>
		private TSSetToDeviceResult GenSendProfiles()
		{
			TSSetToDeviceResult retval = TSSetToDeviceResult.Error;
			long startZeit		= DateTime.Now.Ticks;
			int	errors			= 0;
			logTele = "Start(" + this.getLogTime() + ")" + Environment.NewLine;

			// DataSetDeviceObject mit Inhalten initialisieren 
			this._DeviceData.BuildAccessProfile();				

			// BuildAccessProfile fills this table in the device data set, so it must run first.
			System.Data.DataTable dt = this._DeviceData.DeviceDataSet.Tables["Accessprofiles"];
			if (dt != null)
			{
				// An empty profile table counts as a failure, since the terminal would otherwise
				// be left without access profiles.
				if (dt.Rows.Count == 0)
				{
					_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sSendBaseData"),
						"Zutrittsprofile. Keine Daten. SQL-Abfrage lieferte keine Ergebnisse. Bitte Parametrierung prüfen!",
						DeviceID, protocolType,
						retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
					return retval;			// wenn keine Daten, dann trotzdem kein Erfolg!
				}

				// Terminalformat erzeugen, das Datagramm muss für alle Terminalarten erzeugt werden!
				System.Collections.ArrayList al = datagrammer.BuildAccessProfile(dt);
				// The count sent is the number of telegrams built, not the number of table rows.
				OutBuffer = al.Count.ToString();				// Anzahl der Telegramme
				// The terminal expects the count before the records it announces.
				retval = SetCountProfiles();		// Erst Anzahl senden
				if (retval == TSSetToDeviceResult.Error)
					_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sSendBaseData"),
						"Anzahl Zutrittsprofile. SendeBuffer: " + OutBuffer + "; Empfangsbuffer: " + inBuffer,
						DeviceID, protocolType,
						retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
				else
					_SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sSendBaseData"),
						"Gesendete Zutrittsprofilanzahl: " + OutBuffer,
						DeviceID, protocolType,
						retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
				// Profiles are only sent after the count was accepted.
				if (retval == TSSetToDeviceResult.Ok)
					foreach (string s in al)
					{
						// Each profile goes through OutBuffer because SetProfile takes its payload
						// from there.
						OutBuffer = s;
						retval = SetProfile();
						if (retval==TSSetToDeviceResult.Error) errors++;
						else
							LogSentData(logTele + "Ende" + Environment.NewLine, TSTerminal.EnumSendLogFilenameType.Base);
					}
			}
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Zutrittsprofile. Keine Daten. SQL-Abfrage lieferte keine Ergebnisse. NULL-Referent Datentabelle",
					DeviceID, protocolType);

			// With errors above 0 the result is Error even when the last profile succeeded.
			if (errors>0)
			{
				retval = TSSetToDeviceResult.Error;
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Beim Senden der Zutrittsprofile sind " + errors.ToString() + " Fehler aufgetreten.",
					DeviceID, protocolType);
			}
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Zutrittsprofile gesendet.",
					DeviceID, protocolType, 
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Loads door profiles, sends their count with SetCountDoors and then each door profile in
		/// order; an empty table returns Error at once and any failed telegram makes the result
		/// Error.
		/// </summary>
		private TSSetToDeviceResult GenSendDoorProfiles()
		{
			TSSetToDeviceResult retval = TSSetToDeviceResult.Error;
			int	errors			= 0;
			long startZeit		= DateTime.Now.Ticks;
			logTele = "Start(" + this.getLogTime() + ")" + Environment.NewLine;

			// DataSetDeviceObject mit Inhalten initialisieren 
			this._DeviceData.BuildDoorProfile();				

			System.Data.DataTable dt = this._DeviceData.DeviceDataSet.Tables["Doorprofiles"];
			if (dt != null)
			{
				if (dt.Rows.Count == 0)
				{
					_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sSendBaseData"),
						"Türprofile. Keine Daten. SQL-Abfrage lieferte keine Ergebnisse. Bitte Parametrierung prüfen!",
						DeviceID, protocolType,
						retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
					return retval;			// wenn keine Daten, dann trotzdem Fehler!
				}

				// Terminalformat erzeugen, das Datagramm muss für alle Terminalarten erzeugt werden!
				System.Collections.ArrayList al = datagrammer.BuildDoorProfile(dt);
				// As with access profiles, the count is the number of telegrams built by the
				// datagrammer.
				OutBuffer = al.Count.ToString();				// Anzahl der Telegramme
				retval = SetCountDoors();		// Erst Anzahl senden
				if (retval == TSSetToDeviceResult.Error)
					_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sSendBaseData"),
						"Anzahl Türprofile. SendeBuffer: " + OutBuffer + "; Empfangsbuffer: " + inBuffer,
						DeviceID, protocolType,
						retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
				else
				{
					_SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sSendBaseData"),
						"Gesendete Türprofilanzahl: " + OutBuffer,
						DeviceID, protocolType,
						retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
					// sendOrder clears logTele at each attempt, so this line is replaced before
					// the next log file entry is written.
					logTele += "Anzahl Türprofile:" + al.Count.ToString() + Environment.NewLine;
				}
				// Door profiles are only sent after the count was accepted.
				if (retval == TSSetToDeviceResult.Ok)
					foreach (string s in al)
					{
						OutBuffer = s;
						retval = SetDoorProfile();
						if (retval == TSSetToDeviceResult.Error) 
							errors++;
						else
							LogSentData(logTele + "Ende" + Environment.NewLine, TSTerminal.EnumSendLogFilenameType.Base);
					}
			}
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Türprofile. Keine Daten. SQL-Abfrage lieferte keine Ergebnisse. NULL-Referenz Datentabelle",
					DeviceID, protocolType);

			if (errors>0)
			{
				retval = TSSetToDeviceResult.Error;
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Beim Senden der Türprofile sind " + errors.ToString() + " Fehler aufgetreten.",
					DeviceID, protocolType);
			}
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Türprofile gesendet.",
					DeviceID, protocolType,
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Loads the terminal's device data, builds one telegram from it and sends it; an empty
		/// table or a blank telegram leaves the result at Error.
		/// </summary>
		private TSSetToDeviceResult GenSendDeviceData()
		{
			TSSetToDeviceResult retval = TSSetToDeviceResult.Error;
			long startZeit		= DateTime.Now.Ticks;
			logTele = "Start(" + this.getLogTime() + ")" + Environment.NewLine;
			// DataSetDeviceObject mit Inhalten initialisieren 
			this._DeviceData.BuildDeviceData(); 					

			System.Data.DataTable dt = this._DeviceData.DeviceDataSet.Tables["Terminals"];
			if (dt != null)
			{
				if (dt.Rows.Count == 0)
				{
					_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sSendBaseData"),
						"Keine Daten. Gerätedaten. SQL-Abfrage lieferte keine Ergebnisse. Bitte Parametrierung prüfen!",
						DeviceID, protocolType,
						retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
					return retval;
				}
				// The datagrammer returns the whole device data as one telegram string.
				OutBuffer = datagrammer.BuildDeviceData(dt);		
				// A telegram that is blank after trimming is logged and not sent.
				if( OutBuffer.Trim().Length > 0 )
				{
					// Jetzt erst Telegramm senden
					retval = SetDeviceData();
					if (retval!=TSSetToDeviceResult.Error)
						LogSentData(logTele + "Ende" + Environment.NewLine, TSTerminal.EnumSendLogFilenameType.Base);
				}
				else
						_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
							TSEnvironment.ResMgr.GetString("sSendBaseData"),
							"SendeBuffer: " + OutBuffer + "; Keine Basisdaten im Sendepuffer.",
							DeviceID, protocolType);
			}
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.SQL | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Keine Daten. Gerätedaten. SQL-Abfrage lieferte keine Ergebnisse. NULL-Referenz bei Datentabelle",
					DeviceID, protocolType);

			return retval;
		}

		/// <summary>
		/// Sends the current year as holiday reference year, then the holiday-block count and each
		/// block built for that year. If the year telegram fails nothing else is sent; an empty or
		/// missing holiday table still goes through BuildHolidayProfile and the count telegram, and
		/// only changes the final log message.
		/// </summary>
		private TSSetToDeviceResult GenSendHolidays()
		{
			TSSetToDeviceResult retval = TSSetToDeviceResult.Error;
			int	errors				= 0;		// Fehler in den Feiertagen
			bool noFeiertag				= false;	// Standardmässig vorhanden
			OutBuffer = "";
			long startZeit		= DateTime.Now.Ticks;
			logTele = "Start(" + this.getLogTime() + ")" + Environment.NewLine;
			int year = System.DateTime.Now.Year;		// aktuelles Jahr an die Station senden, damit das die Gleichen sind. Das Jahr dient auch zur Berechnung der Zeumstellung
			// DataSetDeviceObject mit Inhalten initialisieren 
			this._DeviceData.BuildHolidayProfile(); 

			// BuildHolidayProfile above fills this table; it may be null when no holidays exist.
			System.Data.DataTable dt = this._DeviceData.DeviceDataSet.Tables["Holidays"];
			// Erst das Bezugsjahr schreiben
			retval = SetDeviceYearHoliday(year);
			// The year must be accepted first because the blocks are built for it.
			if (retval == TSSetToDeviceResult.Error)
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Bezugsjahr: " + year.ToString() + "; Empfangsbuffer: " + inBuffer,
					DeviceID, protocolType, 
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
			{
				_SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Gesendetes Bezugsjahr: " + year.ToString(),
					DeviceID, protocolType, 
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
				logTele += "Bezugsjahr:" + year.ToString() + Environment.NewLine;
			}
			// noFeiertag only selects the final log message and does not stop sending.
			if (dt == null || dt.Rows.Count == 0)
			{
				noFeiertag = true;
			}
			if(retval==TSSetToDeviceResult.Ok)
			{
				// Terminalformat erzeugen, das Datagramm muss für alle Terminalarten erzeugt werden!
				System.Collections.ArrayList al = datagrammer.BuildHolidayProfile(dt,year); 
				// The count is the number of telegrams the datagrammer produced for the year.
				OutBuffer = al.Count.ToString();				// Anzahl der Telegramme
				retval = SetCountHolidayBlocks();		// Erst Anzahl senden
				if(retval == TSSetToDeviceResult.Error)
					_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sSendBaseData"),
						"Feiertagsblöcke senden. SendeBuffer: " + OutBuffer + "; Empfangsbuffer: " + inBuffer,
						DeviceID, protocolType, 
						retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
				else
				{
					logTele += "Anzahl Blöcke:" + al.Count.ToString() + Environment.NewLine;
				}

				if (retval == TSSetToDeviceResult.Ok)
				{
					foreach( string s in al)
					{
						OutBuffer = s;
						// Jetzt erst Telegramm senden
						retval = SetHoliday();
						if (retval==TSSetToDeviceResult.Error) errors++;
						else
							LogSentData(logTele + "Ende" + Environment.NewLine, TSTerminal.EnumSendLogFilenameType.Base);
					}
				}
			}
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Feiertage nicht gesendet. Vorheriges Senden des Bezugsjahres fehlgeschlagen.",
					DeviceID, protocolType, 
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);

			// With errors above 0 the result is Error; otherwise the message depends on whether
			// holidays were found in the database.
			if (errors>0)
			{
				retval = TSSetToDeviceResult.Error;
				_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Beim Senden der Feiertage sind " + errors.ToString() + " Fehler aufgetreten.",
					DeviceID, protocolType, 
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			}
			else if (noFeiertag == false)
				_SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Feiertage gesendet.",
					DeviceID, protocolType, 
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			else
				_SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSendBaseData"),
					"Keine Feiertage in der DB gefunden. Feiertage in der Steuerung gelöscht.",
					DeviceID, protocolType, 
					retval.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			return retval;
		}

		/// <summary>
		/// Sends one command and waits for the terminal's reply, trying up to maxAttempts times.
		/// Returns the reply command code from WarteAufTele, or 0 when no reply arrived or an
		/// exception occurred; for ACK and NAK it returns RET_BEFEHL_ABGEARBEITET without waiting.
		/// buffer is taken by reference: its trimmed text is sent and it is replaced by the reply
		/// text.
		/// </summary>
		private int sendOrder(ACXCmd cmd, ref string  buffer, int maxAttempts)
		{
			// The value set here is always replaced by count before returning.
			int ret = (int) ACXRetCode.RET_UNKNOWN;
			int	count = 0;
			int	nr = 1;
			bool problems = false;
			// Spaces and NUL characters are trimmed from both ends of the payload before sending.
			char[] trimm = new char[] {(char)0x20, (char)0x00};
			string tmpBuffer = buffer.Trim(trimm);
			// Cleared before sending, so a caller that gets no reply finds an empty buffer instead
			// of its own payload.
			buffer = "";
			// Address and handle text appended to every log entry of this call to identify the
			// link.
			string stackTrace = ("DeviceAdress=" + deviceAdress.ToString() + "; ConnectionHandle=" + connectionHandle.ToString());

			long startZeit = DateTime.Now.Ticks;
			try
			{
				// count stays 0 until a reply or the ACK/NAK marker arrives; with 3 attempts the
				// loop runs at most three times.
				while(count == 0 && nr <= maxAttempts) 
				{
					// Cleared at the start of each attempt, so afterwards logTele holds only the
					// last attempt's command and answer.
					logTele = string.Empty;
					long sendZeit = DateTime.Now.Ticks;
					// When the link is closed the attempt is spent on Connect instead of sending,
					// and the next attempt sends over the new link.
					if(connected)
					{
						// The command code is logged as upper-case hexadecimal with at least two
						// digits.
						logTele += "Command:" + Convert.ToInt32(cmd).ToString("x2").ToUpper() + " - " + tmpBuffer + ";" + Environment.NewLine;
						// tmpBuffer is passed by reference, so the library may change it; later
						// attempts send whatever it then holds.
						ret = ACXDLL.SendeTele(connectionHandle, deviceAdress, senderAdress, (int)cmd, ref tmpBuffer, blockident);
						// A send result other than RET_OK means the telegram did not go out; count
						// stays 0 and the loop tries again.
						if(ret != (int)ACXRetCode.RET_OK)
						{
							count = 0;

							_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
								TSEnvironment.ResMgr.GetString("sSend"),
								cmd.ToString() + "; Buffer: " + tmpBuffer + "; " + stackTrace,
								DeviceID, protocolType,
								Convert.ToString(ret, 16), (DateTime.Now.Ticks - sendZeit)/10000);
						}
						else
						{
							_SysEnv.DB.LogEvent(TSLogCategories.Debug | TSLogCategories.Device,
								TSEnvironment.ResMgr.GetString("sSend"),
								cmd.ToString() + "; Telegramm gesendet. Versuch " + nr.ToString() + 
								" von " + maxAttempts.ToString() + "; " + Environment.NewLine + stackTrace,
								DeviceID, protocolType,
								ret.ToString("x2").ToUpper(), (DateTime.Now.Ticks - sendZeit)/10000);

							// ACK and NAK get no reply, so a fixed non-zero code ends the loop
							// without waiting.
							if (cmd == ACXCmd.SCMD_ACK || cmd == ACXCmd.SCMD_NAK)
								count = (int)ACXRetCode.RET_BEFEHL_ABGEARBEITET;		// Fake, dass ein Telegramm erwartet wurde, obwohl es nicht sein kann
							else
							{
								// Waits for the reply using the timeout set by SetParameter; the
								// returned value is the reply command code, and buffer receives
								// the reply text.
								count = ACXDLL.WarteAufTele(connectionHandle, deviceAdress, senderAdress, ref buffer, 1);
								logTele += "Answer: " + count.ToString("x2").ToUpper() + " - " + buffer + ";" + Environment.NewLine;
							}
						}
					}
					else
					{
						// No reply can be expected without a link, so the attempt counts as
						// failed.
						count = 0;
						_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
							TSEnvironment.ResMgr.GetString("sConnectionClosed"),
							"Verbindung ist nicht geöffnet. Telegramm wurde nicht gesendet. " + stackTrace,
							DeviceID, protocolType,
							TSSetToDeviceResult.Error.ToString(), (DateTime.Now.Ticks - sendZeit)/10000);
						// Connect may itself try maxAttempts times, so one attempt here can mean
						// several open attempts.
						Connect();
					}
					// "No reply" is logged for each failed attempt while the link is open; once an
					// attempt succeeds after earlier failures, a message records which attempt
					// worked.
					if (count == 0 && connected)
					{
						problems = true;
						_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
							TSEnvironment.ResMgr.GetString("sSend"), 
							cmd.ToString() + "; Kein Antworttelegramm, Versuch " + nr.ToString() +
							" von " + maxAttempts.ToString() + ". " + Environment.NewLine + 
							stackTrace + "; " + logTele,
							DeviceID, protocolType,
							count.ToString("x2").ToUpper(), (DateTime.Now.Ticks - sendZeit)/10000);
					}
					else if (problems == true && count != (int)ACXRetCode.RET_BEFEHL_ABGEARBEITET)
					{
						_SysEnv.DB.LogEvent(TSLogCategories.Message | TSLogCategories.Device,
							TSEnvironment.ResMgr.GetString("sSend"), 
							cmd.ToString() + "; Antwort empfangen nach Versuch " + nr.ToString() + 
							" von " + maxAttempts.ToString(), 
							DeviceID, protocolType,
							count.ToString("x2").ToUpper(), (DateTime.Now.Ticks - sendZeit)/10000);
					}
					// Counts attempts; after the loop nr - 1 is the number of attempts made.
					nr++;
				}
				// Raised once per command, not per attempt, so a retried telegram keeps its
				// number.
				blockident++;
				// After all attempts failed the native error text, when not blank, replaces
				// lastErrorMessage, and the terminal state is set to Error and saved.
				if (count == 0)
				{
					_SysEnv.DB.LogEvent(TSLogCategories.Error | TSLogCategories.Device,
						TSEnvironment.ResMgr.GetString("sSend"),
						cmd.ToString() + "; Fehler beim Senden. Beendet nach " + (nr-1).ToString() + 
						" Versuchen. " + stackTrace + "; " + logTele,
						DeviceID, protocolType,
						count.ToString(),(DateTime.Now.Ticks - startZeit)/10000);
					string apilasterror = ACXDLL.GetLastErrorMessage();
					if (! string.IsNullOrWhiteSpace(apilasterror))
						lastErrorMessage = apilasterror;
					SetTerminalState(TSSetToDeviceResult.Error);
					SaveTerminalState();
				}
			}
			catch(Exception ex)
			{
				// Any exception is logged and reported to the caller as no reply; it is not
				// rethrown.
				count = 0;
				_SysEnv.DB.LogEvent(TSLogCategories.Exception | TSLogCategories.Device,
					TSEnvironment.ResMgr.GetString("sSend"), 
					String.Format("{0}; {1}; {2}", cmd, stackTrace, ex),
					DeviceID, protocolType,
					count.ToString(), (DateTime.Now.Ticks - startZeit)/10000);
			}
			return count;
		}

		/// <summary>
		/// Turns a reply code from sendOrder into a set result and puts the reply text, cut at the
		/// first NUL character, into inBuffer. A reply code equal to RET_OK gives Error with the
		/// library's last error text in inBuffer; any other code gives Ok, so callers also check
		/// the exact reply code they expect.
		/// </summary>
		private TSSetToDeviceResult retSetToDeviceResult(int retCode, string buffer)
		{
			TSSetToDeviceResult retVal = TSSetToDeviceResult.Error;
			// The comparison is made with the raw value that sendOrder returns.
			if (retCode == (int) ACXRetCode.RET_OK)
			{
				inBuffer	= ACXDLL.GetLastErrorMessage();
				retVal	= TSSetToDeviceResult.Error;
			}
			else
			{
				int pos;
				// Kill the \0
				pos	= buffer.IndexOf("\0");
				// Text after the first NUL is dropped, e.g. "12\0xyz" becomes "12".
				if (pos	!= -1) 
					buffer	= buffer.Substring(0, pos);
				// inBuffer is shared: every Get and Set helper reads the reply from here, and the
				// next telegram overwrites it.
				inBuffer	= buffer;
				retVal		= TSSetToDeviceResult.Ok;
			}
			return retVal;
		}

		/// <summary>
		/// Same as retSetToDeviceResult but returns a get result; Ok here means only that a reply
		/// other than RET_OK arrived, and callers check the expected reply code.
		/// </summary>
		private TSGetTEResult retGetTEResult(int retCode, string buffer)
		{
			TSGetTEResult retVal = TSGetTEResult.Error;
			if (retCode == (int) ACXRetCode.RET_OK)
			{
				inBuffer	= ACXDLL.GetLastErrorMessage();
				retVal		= TSGetTEResult.Error;
			}
			else
			{
				int pos;
				// Kill the \0
				pos	= buffer.IndexOf("\0");
				if (pos	!= -1) 
					buffer	= buffer.Substring(0, pos);
				inBuffer	= buffer;
				retVal		= TSGetTEResult.Ok;
			}
			return retVal;
		}

		/// <summary>
		/// Shared by SetTimeToDevice for sending the time and by GetOpModeFromDevice for parsing
		/// the terminal's reply, so both directions use the same field order.
		/// </summary>
		private static string datePattern = "yyyy.MM.dd.HH.mm.ss";	// für C# konvertiert vom enspr. Device - vergleichbarer String
	}
}
