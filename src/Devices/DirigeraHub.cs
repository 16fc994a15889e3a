using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// The Dirigera hub. This object represents the hub, not a device on the hub.
	/// 
    ///    Algorithm:
    /// 
    ///		1.  We use web sockets to get notified of changes.
    ///			- The advantage of these is that we don't need to poll, the hub tells us when something has changed.
    ///		2.  Start the websocket listener, listing for changes.
    ///		3.  Send the command to the devices with the values we want to change.
    ///			- This is for changes that occur from the system, not Dirigera.
    ///     4.  If the websocket indicates a device has changed, tell it to update itself.
    ///         - This is for changes occurring from Dirigera, not the system.
	///		5.	If another change to the device arrives before it is sent, it is merged into the state change stored for the next command to be sent.
	///     6.	Asynchronously, send the command.
	///		7.	Refresh the hub (list the devices again) when the hub reports a change to its listing.
	/// 
    /// </summary>
    public class DirigeraHub : IDisposable
	{
		/// <summary>
		/// The required port.
		/// </summary>
		public const int defaultPort = 8443;


	    /// <summary>
	    /// Pause after each command, in ms.
	    /// </summary>
		public const int cCommandMs = 50;

	    /// <summary>
	    /// How long the web socket may stay silent, in seconds.
	    /// </summary>
		public const int cSilentSeconds = 90;

	    /// <summary>
	    /// How long a pairing code is kept before a new one is requested, in seconds.
	    /// </summary>
		public const int cCodeSeconds = 50;


		/// <summary>
		/// use this to signify who's talking to the hub.
		/// </summary>
		public const string clientName = "CrestronHome";



	    /// <summary>
	    /// The owner.
	    /// </summary>
		private readonly SOLNOTECDirigera _Owner;

	    /// <summary>
	    /// The hub's ID.
	    /// </summary>
		private string _HubId = string.Empty;

	    /// <summary>
	    /// The host name; given name of the hub.
	    /// </summary>
		private string _Host = string.Empty;

	    /// <summary>
	    /// Field for the Address of the hub.
	    /// </summary>
		private string _Address = string.Empty;

	    /// <summary>
	    /// IP port to access the hub.
	    /// </summary>
		private int _Port;

	    /// <summary>
	    /// Friendly name for the hub.
	    /// </summary>
		private string _Name = ap.lm(-2000595591);

		/// <summary>
		/// The model.
		/// </summary>
		private string _Model = string.Empty;

		/// <summary>
		/// Firmware version.
		/// </summary>
		private string _Firmware = string.Empty;


	    /// <summary>
	    /// The Authentication Token received as a result of signing in.
	    /// </summary>
		private string _Key = string.Empty;

		/// <summary>
		/// Is the hub currently online?
		/// </summary>
		private bool _isOnline;

		/// <summary>
		/// Console output.
		/// </summary>
		private Action<string> console;


		/// <summary>
		/// Messages that need to be sent to the hub are enqueued and de-queued associated with this object.
		/// </summary>
		private readonly PCQueue<string> _msgQueue;

	    /// <summary>
	    /// Socket used for http.
	    /// </summary>
		private SOLNOTECHttp _http;

	    /// <summary>
	    /// WebSocket used for responses from the hub.
	    /// </summary>
		private CPLLCWS _socket;

		/// <summary>
		/// Let's keep track of whether the socket has been opened since the last discovery.
		/// </summary>
		private volatile bool _isOpened = false;

		/// <summary>
		/// Set once the hub is disposed.
		/// </summary>
		private volatile bool disposed;


	    /// <summary>
	    /// controls the http manager.
	    /// </summary>
		private readonly object _clientLock = new object();

	    /// <summary>
	    /// lock for the devices.
	    /// </summary>
		private readonly object _deviceLock = new object();

		/// <summary>
		/// Lock for the discovery.
		/// </summary>
		private readonly object _discoverLock = new object();

		/// <summary>
		/// 
		/// The list of associated devices.
		/// 
		/// key is the device ID.
		/// value is the device found in the json.
		/// 
		/// </summary>
		private readonly Dictionary<string, SOLNOTECBaseDevice> _devices = new Dictionary<string, SOLNOTECBaseDevice>();

		/// <summary>
		/// 
		/// The device IDs already handed out to the owner.
		/// 
		/// </summary>
		private readonly HashSet<string> _discoveredIds = new HashSet<string>();

		/// <summary>
		/// 
		/// The pending changes to be sent to the hub.
		/// 
		/// key is the url of the device.
		/// 
		/// </summary>
		private readonly Dictionary<string, Command> _stateChanges = new Dictionary<string, Command>();

		/// <summary>
		/// The code verifier of the pairing in progress.
		/// </summary>
		private string _pkceCodeVerifier = string.Empty;

		/// <summary>
		/// The code the hub handed out for the pairing in progress.
		/// </summary>
		private string _pkceCode = string.Empty;

		/// <summary>
		/// Time at which the pairing code was requested.
		/// </summary>
		private DateTime _pkceCreatedUtc = DateTime.MinValue;

		/// <summary>
		/// Names of the devices by their relation id, from the latest listing.
		/// </summary>
		private Dictionary<string, string> _relationNames = new Dictionary<string, string>();

		/// <summary>
		/// 
		/// Did the hub answer, other than refusing, during the last sign in?
		/// If so, signing in again may be worth it.
		/// 
		/// </summary>
		private bool _sawFailedMessage = false;

		#region Constructors

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="owner">the Dirigera hub</param>
		/// <param name="host">The host.</param>
		/// <param name="address">The address.</param>
		/// <param name="port">The port.</param>
		internal DirigeraHub(SOLNOTECDirigera owner, string host, string address, int port)
		{
			this._Owner = owner;

			// Normalised the same way as in UpdateAddress, so host comparisons agree.
			Host = (host ?? string.Empty).Trim().ToLowerInvariant();

			Address = address;

			Port = port;

			this._msgQueue = new PCQueue<string>(string.Format(ap.lm(-2000595610), address, port), ThreadPriority.Normal, 100);

			this._msgQueue.onDequeued = this.dequeued;

			this._msgQueue.onException = owner.onException;

			this.buildHttpClient();

		}

		#endregion

		#region Properties

		/// <summary>
		/// Getter for the Dirigera hub.
		/// </summary>
		public SOLNOTECDirigera Owner {
			get {
				return _Owner;
			}
		}

		/// <summary>
		/// Hub ID.
		/// </summary>
		public string HubId {
			get {
				return _HubId;
			}

			private set {
				_HubId = value;
			}
		}

		/// <summary>
		/// The mDNS name, basically the host.
		/// </summary>
		public string Host {
			get {
				return _Host;
			}

			private set {
				_Host = value;
			}
		}

		/// <summary>
		/// IP address of the hub.
		/// </summary>
		public string Address {
			get {
				return _Address;
			}

			private set {
				_Address = value;
			}

		}

		/// <summary>
		/// IP port of the hub.
		/// </summary>
		public int Port {
			get {
				return _Port;
			}

			private set {
				_Port = value;
			}

		}

		/// <summary>
		/// Name of the hub, from the Dirigera.
		/// </summary>
		public string Name {
			get {
				return _Name;
			}

			private set {
				_Name = value;
			}
		}

		/// <summary>
		/// Model of the hub.
		/// </summary>
		public string Model {
			get {
				return _Model;
			}

			private set {
				_Model = value;
			}
		}


		/// <summary>
		/// Getter for the firmware.
		/// </summary>
		public string Firmware {
			get {
				return _Firmware;
			}

			private set {
				_Firmware = value;
			}
		}


		/// <summary>
		/// The Authentication Token received as a result of signing in.
		/// </summary>
		public string Key {
			get {
				return _Key;
			}

			private set {
				_Key = value;
			}
		}


		/// <summary>
		/// verify that the Auth Token is set.
		/// </summary>
		public bool isSigned {
			get {
				// Key is empty when unpaired; updateKey maps null to empty.
				return Key != string.Empty;
			}
		}


		/// <summary>
		/// Getter for the online check.
		/// </summary>
		public bool isOnline {
			get {
				return this._isOnline;
			}

			private set {
				this._isOnline = value;
			}
		}

		/// <summary>
		/// Whether the device is listening via a web socket.
		/// </summary>
		public bool isListening {
			get {
				return this._socket != null && this._socket.Connected;
			}
		}

		/// <summary>
		/// All the devices.
		/// </summary>
		public List<SOLNOTECBaseDevice> Devices {
			get {
				lock (this._deviceLock) {
					// A copy, so callers can iterate without holding the lock while devices are
					// added.
					return this._devices.Values.ToList();
				}
			}
		}

		#endregion

		/// <summary>
		/// My toString.
		/// </summary>
		/// <returns>the string to print for this object</returns>
		public override string ToString()
		{
			return string.Format(ap.lm(-2000595809), new object[] { HubId, Address, Port, Name, Model, isSigned ? ap.lm(-2000595771) : ap.lm(-2000595759), isOnline ? ap.lm(-2000595741) : ap.lm(-2000595723) });
		}

		/// <summary>
		/// Disconnect all the stuff.
		/// </summary>
		public void Dispose()
		{
			console?.Invoke(ap.lm(-2000595730) + this.Address);



			// Set first so queued sends, talk and AttemptListenStart stop before the queue, socket
			// and client go.
			this.disposed = true;

			this._msgQueue.Dispose();


			// Disconnect the websocket if it's alive.
			this._socket?.Dispose();


			// Wait for any current activity to die.
			this._http?.Dispose();


			this._socket = null;


			this._http = null;
		}

		/// <summary>
		/// Wire the delegate for console output into the hub and everything it owns
		/// (its http/ws sockets, its command queue and its devices).
		/// </summary>
		/// <param name="action">the action</param>
		internal void updateConsole(Action<string> action)
		{
			this.console = action;

			this._msgQueue.onConsole = action;

			// Each field is read once so the null check and the assignment use the same instance.
			SOLNOTECHttp http = this._http;

			CPLLCWS socket = this._socket;

			if (http != null) {
				http.onConsole = action;
			}

			if (socket != null) {
				socket.onConsole = action;
			}

			foreach (SOLNOTECBaseDevice device in this.Devices) {
				device.onConsole = action;
			}
		}

		/// <summary>
		/// Build the http client, dropping the web socket.
		/// </summary>
		private void buildHttpClient()
		{

			console?.Invoke(string.Format(ap.lm(-2000595957), this.Address, this.Port));


			// Built under the client lock so no request in flight uses the disposed client. The
			// socket goes too, because its header carries the old key.
			lock (this._clientLock) {
				
				this._socket?.Dispose();


				this._socket = null;
				

				this._http?.Dispose();

				this._http = new SOLNOTECHttp(false, true) {
					onConsole = console,
					onException = this.Owner.onException
				};

				this._http.Link(string.Format(ap.lm(-2000593088), this.Address, this.Port), 5, ap.lm(-2000593031));
				

				// The bearer token is added only when signed; an empty key leaves the client
				// unauthenticated.
				if (isSigned) {
					this._http.AddBearerAuthentication(this.Key);
				}
			}
		}

		/// <summary>
		/// Setter for the hub from configuration.
		/// </summary>
		/// <param name="host">mdns name</param>
		/// <param name="address"></param>
		/// <param name="port"></param>
		internal void UpdateAddress(string host, string address, int port)
		{
			console?.Invoke(string.Format(ap.lm(-2000595923), host, address, port));

			// The host is taken only once; later calls never replace it.
			if ((this.Host == string.Empty) && (!string.IsNullOrEmpty(host))) {
				this.Host = host.Trim().ToLowerInvariant();
			}


			// Same address and port: the client and socket are kept.
			if ((address == this.Address) && (port == this.Port)) {
				return;
			}

			this.Address = address;

			this.Port = port;


			this.buildHttpClient();


			foreach (SOLNOTECBaseDevice device in this.Devices) {
				device.Address = address;
			}
		}

		/// <summary>
		/// Setter for the auth key that's saved in the configuration for the hub.
		/// </summary>
		/// <param name="key">auth token</param>
		internal void updateKey(string key)
		{
			console?.Invoke(ap.lm(-2000595853) + Address);


			// null counts as empty. An unchanged key skips the rebuild, which would also drop the
			// socket.
			if ((key ?? string.Empty) == Key) {
				return;
			}


			Key = key ?? string.Empty;


			// we have to rebuild, because the authentication token is required.
			this.buildHttpClient();
		}


		/// <summary>
		/// Send a command to the hub and fetch its reply.
		/// </summary>
		/// <param name="verb">get, patch or post.</param>
		/// <param name="uri">url</param>
		/// <param name="command">data to send; unused for a get.</param>
		/// <param name="timeoutSeconds">only used by the get.</param>
		/// <returns>result of the http transaction, not null.</returns>
		private HttpHolder talk(string verb, string uri, object command, int timeoutSeconds)
		{

			HttpHolder holder = new HttpHolder();


			// All traffic goes through one client under _clientLock, so buildHttpClient never
			// swaps or disposes it in the middle of a request.
			try {

				lock (this._clientLock) {
					var http = this._http;

					if (http == null || this.disposed) {
						return holder;
					}


					if (verb == ap.lm(-2000595859)) {
						http.patchJSON(uri, command, 1);
					} else if (verb == ap.lm(-2000595047)) {
						http.postNoResponse(uri, 1);
					} else if (verb == ap.lm(-2000595070)) {
						holder.text = http.postString(uri, (string)command, null, ap.lm(-2000595057));
					} else {
						holder.text = http.getString(uri, timeoutSeconds);
					}

					// Don't let a failure be interpreted as a success.
					holder.text = holder.text ?? string.Empty;

					holder.outcome = http.Outcome;

					holder.status = http.Status;

					holder.reason = http.NoAnswerReason;

				} // lock
			} catch(Exception e) {
				this.Owner.onException?.Invoke(ap.lm(-2000594985)+verb+ap.lm(-2000594802) + uri, e);
			}

			return holder;
		}

		/// <summary>
		/// Don't treat a non-Ok reply as a good one.
		/// </summary>
		/// <param name="holder">The holder.</param>
		/// <param name="command">command being executed, used to display.</param>
		/// <param name="allowReregister">check again whether the hub really refuses.</param>
		/// <returns>true if okay, else false.</returns>
		private bool checkReply(HttpHolder holder, string command, bool allowReregister)
		{
			// An outcome of NoAnswer also covers a disposed hub, a missing client and an exception
			// inside talk, since HttpHolder starts out as NoAnswer.
			if (holder.outcome == HttpOutcome.NoAnswer) {
				console?.Invoke(ap.lm(-2000594960) + command + ap.lm(-2000594802) + this.Address + ap.lm(-2000594971) + holder.reason);


				// No answer yet, don't assume the device is gone for good, try again next pass.
				this.updateOnline(false);

				return false;
			}


			console?.Invoke(string.Format(ap.lm(-2000594964), command, this.Address, holder.status));

			if (holder.outcome == HttpOutcome.Refused) {

				// Make sure the device is really, and again, not answering.
				if (allowReregister && this.talk(ap.lm(-2000595187), ap.lm(-2000593042), null, 1).outcome != HttpOutcome.Refused) {
					console?.Invoke(ap.lm(-2000594960) + command + ap.lm(-2000594802) + this.Address + ap.lm(-2000595145));


					return false;
				}


				console?.Invoke(ap.lm(-2000594960) + this.Address + ap.lm(-2000595134));


				// The token was refused; forget it.
				this.Key = string.Empty;


				this.buildHttpClient();


				this.updateOnline(false);


				// Save the hub without its token.
				Owner.process(this);


				Owner.onError?.Invoke(ap.lm(-2000595080) + Name + ap.lm(-2000592967) + Address + ap.lm(-2000595090) + Owner.pressText(new[] { this }));


				return false;
			}

			return holder.outcome == HttpOutcome.Ok;
		}

		/// <summary>
		/// Sign in with a stored token, else start the pairing.
		/// </summary>
		/// <returns>success: the hub accepted a stored token, or a pairing code was received.</returns>
		internal bool Activate(IEnumerable<string> tokens)
		{

			console?.Invoke(ap.lm(-2000595274)+ this.Address);

			try {

				// Stored tokens are tried in order, and the first one the hub accepts with a hub
				// id wins.
				foreach (var token in tokens) {

					// Try this stored token.
					this.updateKey(token);


					// No need to interrupt the user if it still works.
					HttpHolder existing = this.talk(ap.lm(-2000595187), ap.lm(-2000593042), null, 2);

					// No answer means the hub cannot be reached at all, so pairing is not started
					// either.
					if (existing.outcome == HttpOutcome.NoAnswer) {

						console?.Invoke(ap.lm(-2000595274)+ this.Address + ap.lm(-2000594971) + existing.reason);


						this.updateKey(string.Empty);


						return false;
					}

					

					// An Ok reply without a hub id does not count as signed in; the next token is
					// tried.
					if ((existing.outcome == HttpOutcome.Ok) && this.findHub(ParseJson(existing.text))) {
						return true;
					}

					// Remember whether the hub answered with something other than a refusal.
					if (existing.outcome != HttpOutcome.Refused) {
						this._sawFailedMessage = true;
					}
				}


				// Every stored token failed; the key is cleared before pairing so no bearer token
				// goes with the code request.
				this.updateKey(string.Empty);

				return this.InitializePkceAuthState();

			} catch (Exception e) {
				this.Owner.onException?.Invoke(ap.lm(-2000595274) + this.Address, e);
			}


			return false;
		}

		/// <summary>
		/// Try the stored tokens again, without asking for a new code.
		/// </summary>
		/// <param name="tokens">stored tokens</param>
		/// <returns>success: a stored token was accepted.</returns>
		internal bool Reactivate(IEnumerable<string> tokens)
		{
			console?.Invoke(string.Format(ap.lm(-2000595246), this.Address, this._sawFailedMessage));


			// Only worth it when the hub answered before and we are not signed.
			if (!this._sawFailedMessage || this.isSigned) {
				return false;
			}


			try {

				// Cleared first, so another Reactivate runs only if this pass again sees an answer
				// other than a refusal.
				this._sawFailedMessage = false;


				foreach (var token in tokens) {

					this.updateKey(token);


					HttpHolder existing = this.talk(ap.lm(-2000595187), ap.lm(-2000593042), null, 2);


					if (existing.outcome == HttpOutcome.Ok && this.findHub(ParseJson(existing.text))) {
						return true;
					}

					if (existing.outcome != HttpOutcome.Refused) {
						this._sawFailedMessage = true;
					}

					// Nothing is coming back, so stop instead of trying the rest.
					if (existing.outcome == HttpOutcome.NoAnswer) {
						break;
					}
				}


				this.updateKey(string.Empty);

			} catch (Exception e) {
				this.Owner.onException?.Invoke(ap.lm(-2000595214) + this.Address, e);
			}

			return false;
		}


		/// <summary>
		/// Ask the hub for a pairing code, this is secure.
		/// </summary>
		/// <returns>success: a code was received.</returns>
		private bool InitializePkceAuthState()
		{
			console?.Invoke(ap.lm(-2000595219)+ this.Address);


			HttpHolder pairing;

			try {

				// 96 random bytes give a verifier of 96 / 3 * 4 = 128 base64url characters with no
				// padding, the longest a PKCE code verifier may be.
				var bytes = new Byte[96];

				using (var generator = RandomNumberGenerator.Create()) {
					generator.GetBytes(bytes);
				}


				var verifier = Base64UrlEncode(bytes);

				string challenge;

				using (var sha = SHA256.Create()) {
					// The challenge is base64url of the SHA-256 of the verifier: 32 bytes become
					// 43 characters.
					challenge = Base64UrlEncode(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
                }


				string valueString = SOLNOTECHttp.form(new string[] {
					ap.lm(-2000595448), ap.lm(-2000595399), ap.lm(-2000595409), ap.lm(-2000595389), ap.lm(-2000595380), challenge, ap.lm(-2000595357), ap.lm(-2000598625),
				});

				pairing = this.talk(ap.lm(-2000595187), ap.lm(-2000598648) + valueString, null, 1);

				var code = pairing.outcome != HttpOutcome.Ok ? string.Empty : ParseJson(pairing.text)?.Value<string>(ap.lm(-2000595389)) ?? string.Empty;

				if (code == string.Empty) {
					console?.Invoke(ap.lm(-2000595219)+ this.Address + ap.lm(-2000594971)+ (pairing.status > 0 ? pairing.status.ToString() : pairing.reason));


					return false;
				}

				// Verifier and code are stored only once a code arrived, so a failed request
				// leaves any earlier pair in place.
				this._pkceCodeVerifier = verifier;

				this._pkceCode = code;

				this._pkceCreatedUtc = DateTime.UtcNow;

			} catch (Exception exception) {
				this.Owner.onException?.Invoke(ap.lm(-2000595219) + this.Address, exception);

				return false;
			}

			return true;
        }

		/// <summary>
		/// Convert an array to url safe base 64.
		/// </summary>
		/// <param name="array">data to translate</param>
		/// <returns>as a string</returns>
		private static string Base64UrlEncode(byte[] array)
		{
			// Example: bytes 0xFB 0xFF give "+/8=" in standard base64 and "-_8" here.
			return Convert.ToBase64String(array).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		}

		/// <summary>
		/// Convert data to a json object.
		/// </summary>
		/// <param name="text">string data</param>
		/// <returns>a json object</returns>
		private static JObject ParseJson(string text)
		{
			try {
				return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text) as JObject;
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>
		/// Step 2 of secure contact, we need to get the token after receiving the code.
		/// </summary>
		/// <returns>success: auth token is set.</returns>
		internal bool Sign()
		{
			console?.Invoke(ap.lm(-2000598622) + this.Address);

			try {
				if (this._pkceCode == string.Empty && !this.InitializePkceAuthState()) {
					return false;
				}

				if (this.ExchangePassCodeForAccessPassCode()) {
					return true;
				}

				// Keep the current code until it is old enough.
				if ((DateTime.UtcNow - this._pkceCreatedUtc).TotalSeconds < cCodeSeconds) {
					return false;
				}

				return this.InitializePkceAuthState() && this.ExchangePassCodeForAccessPassCode();

			} catch (Exception exception) {
				this.Owner.onException?.Invoke(ap.lm(-2000598622)+ this.Address, exception);
			}
			return false;
		}

		/// <summary>
		/// Do the conversion of a passcode to a access passcode for the device. 
		/// </summary>
		/// <returns>success: auth token is set.</returns>
		private bool ExchangePassCodeForAccessPassCode()
		{
			var value = SOLNOTECHttp.form(new string[] {
				ap.lm(-2000595389), this._pkceCode,
				ap.lm(-2000598564), ap.lm(-2000598583),
				ap.lm(-2000598534), ap.lm(-2000598547),
				ap.lm(-2000598780), this._pkceCodeVerifier,
			});

			var holder = this.talk(ap.lm(-2000595070), ap.lm(-2000598728), value, 1);

			var token = holder.outcome != HttpOutcome.Ok ? string.Empty : ParseJson(holder.text)?.Value<string>(ap.lm(-2000598737)) ?? string.Empty;

			if (token == string.Empty) {

				console?.Invoke(ap.lm(-2000598720)+ this.Address + ap.lm(-2000594971)+ (holder.status > 0 ? string.Format(ap.lm(-2000598661), holder.status, holder.text) : holder.reason));


				return false;
			}



			// Use it, clear this so we don't use it over and over.	
			this._pkceCode = string.Empty;


			this.updateKey(token);


			// Cheapest way to prove it.
			this.findHub(ParseJson(this.talk(ap.lm(-2000595187), ap.lm(-2000593042), null, 2).text));


			return true;
		}

		/// <summary>
		/// Pull the data out of the json file returned from the hub.
		/// </summary>
		/// <param name="jsonMessage">the json</param>
		/// <returns>whether the hub's id was found.</returns>
		private bool findHub(JObject jsonMessage)
		{

			string id = (jsonMessage?.Value<string>(ap.lm(-2000598677)) ?? string.Empty).Trim();

			if (id == string.Empty) {
				return false;
			}

			var attributes = jsonMessage[ap.lm(-2000598894)] as JObject;

			string name = (attributes?.Value<string>(ap.lm(-2000598907)) ?? string.Empty).Trim();


			this.HubId = id;

			if (name != string.Empty) {
				this.Name = name;
			}

			this.Model = attributes?.Value<string>(ap.lm(-2000598860)) ?? this.Model;

			this.Firmware = attributes?.Value<string>(ap.lm(-2000598880)) ?? this.Firmware;
			
			return true;
		}

		/// <summary>
		/// List the hub, its devices and its scenes.
		/// </summary>
		/// <returns>success</returns>
		internal bool Discover()
		{
			console?.Invoke(ap.lm(-2000598826) + this.Address);


			if (!this.isSigned) {

				return false;
			}


			lock (this._discoverLock) {
				try {

					// Cleared so the next AttemptListenResume knows the socket has not opened
					// since this listing.
					this._isOpened = false;


					HttpHolder reply = this.talk(ap.lm(-2000595187), ap.lm(-2000598797), null, 2);


					if (!this.checkReply(reply, ap.lm(-2000598815), false)) {
						return false;
					}


					var listing = ParseJson(reply.text);

					if (listing == null) {

						return false;
					}


					// A snapshot of each device's text lets the owner be told only about devices
					// that existed before and changed. New devices are handed out through
					// baseDevices instead.
					Dictionary<string, string> atStart = this.Devices.ToDictionary(d => d.ID, d => d.ToString());


					HashSet<string> discovered = new HashSet<string>();


					bool wasUnknown = this.HubId == string.Empty;

					this.findHub(listing[ap.lm(-2000598801)] as JObject);

					// The hub id is saved the first time it becomes known.
					if (wasUnknown && this.HubId != string.Empty) {
						this.Owner.process(this);
					}


                    List<JObject> items = (listing[ap.lm(-2000599015)] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();


					// First pass: the name of each related device, so the second pass can name
					// devices that have none. For a duplicate relation id, the first name wins.
					Dictionary<string, string> relationNames = new Dictionary<string, string>();
                    
					foreach (JObject item in items) {

						string relationId = item.Value<string>(ap.lm(-2000599033)) ?? string.Empty;

						string name = ((item[ap.lm(-2000598894)] as JObject)?.Value<string>(ap.lm(-2000598907)) ?? string.Empty).Trim();


						if (relationId != string.Empty && name != string.Empty && !relationNames.ContainsKey(relationId)) {
							relationNames[relationId] = name;
						}
					}

					this._relationNames = relationNames;


					foreach (JObject item in items) {
						this.makeDevice(item, discovered);
					}


					foreach (JObject scene in (listing[ap.lm(-2000598986)] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>()) {
						this.MakeScene(scene, discovered);
					}


					// Devices are never removed from the list. One missing from this listing is
					// marked absent and so becomes unavailable.
					foreach (SOLNOTECBaseDevice d in this.Devices) {

						IDirigeraDevice dev = d as IDirigeraDevice;

						if (dev != null) {
							dev.isPresent = discovered.Contains(d.ID);
						}
					}


					// Set directly rather than through updateOnline; the loop below recomputes
					// every device and notifies only those whose text changed.
					this.isOnline = true;


					foreach (SOLNOTECBaseDevice d in this.Devices) {

						this.updateAvailable(d);


						string beforeRefresh;

						if (atStart.TryGetValue(d.ID, out beforeRefresh) && beforeRefresh != d.ToString()) {
							this.updateDevice(d);
						}
					}
					
					return true;
				} catch (Exception exception) {
					this.Owner.onException?.Invoke(ap.lm(-2000598826) + this.Address, exception);
				}

				return false;
			} // lock
		}

		/// <summary>
		/// Pull all data associated with a device from the full configuration list.
		/// </summary>
		/// <param name="item">json</param>
		/// <param name="discovered">ids found in this listing</param>
		private void makeDevice(JObject item, HashSet<string> discovered)
		{
			string id = item.Value<string>(ap.lm(-2000598677)) ?? string.Empty;

			string type = item.Value<string>(ap.lm(-2000599003)) ?? string.Empty;

			string categoryID = item.Value<string>(ap.lm(-2000598994)) ?? string.Empty;

			var attributes = item[ap.lm(-2000598894)] as JObject;

			if (id == string.Empty || attributes == null) {
				return;
			}

			string label = (attributes.Value<string>(ap.lm(-2000598907)) ?? string.Empty).Trim();

			string deviceModel = attributes.Value<string>(ap.lm(-2000598860)) ?? string.Empty;

			string firmware = attributes.Value<string>(ap.lm(-2000598880)) ?? string.Empty;

			var isReachable = (item.Value<bool?>(ap.lm(-2000598975))) ?? true;



			// Without a name, use the name of the related device, else the model.
			if (label == string.Empty) {

				// Label fallback: related device name plus a suffix, else the model, else the id.
				if (this._relationNames.TryGetValue(item.Value<string>(ap.lm(-2000599033)) ?? string.Empty, out var relationName)) {
					label = (relationName + ap.lm(-2000594802) + (attributes.Value<string>(ap.lm(-2000598925)))).Trim();
				} else {
					label = deviceModel != string.Empty ? deviceModel : id;
				}
			}


			// The type is checked before the category, so a device matching both goes down the
			// first branch that fits.
			if (type == ap.lm(-2000598939)) {

				if (this.GetOrAdd(id, () => new DirigeraLight(this, id)) is DirigeraLight light) {

					light.setBaseName(label);

					light.setAttributes(item);

                    light.handleState(attributes);


					this.setupIdentity(light, label, deviceModel, firmware, isReachable, discovered);
				}
			} else if (type == ap.lm(-2000598127) || categoryID == ap.lm(-2000598127)) {

				if (this.GetOrAdd(id, () => new DirigeraOutlet(this, id)) is DirigeraOutlet outlet) {

					outlet.setBaseName(label);

					outlet.handleState(attributes);

					this.setupIdentity(outlet, label, deviceModel, firmware, isReachable, discovered);
				}
			} else if (type == ap.lm(-2000598116) || categoryID == ap.lm(-2000598116)) {

				if (this.GetOrAdd(id, () => new DirigeraBlind(this, id)) is DirigeraBlind blind) {
					blind.BaseName = label;

					blind.updateCapabilities(item);

					blind.updateAttributes(attributes);


					this.setupIdentity(blind, label, deviceModel, firmware, isReachable, discovered);
				}
			} else if (categoryID == ap.lm(-2000598133) || categoryID == ap.lm(-2000598084)) {
				this.makeSensor(id, id, DirigeraSensorKind.motion, label, deviceModel, firmware, isReachable, attributes, discovered);
			} else if (categoryID == ap.lm(-2000598062)) {
				this.makeSensor(id, id, DirigeraSensorKind.contact, label, deviceModel, firmware, isReachable, attributes, discovered);
			} else if (categoryID == ap.lm(-2000598072)) {
				this.makeSensor(id, id, DirigeraSensorKind.leak, label, deviceModel, firmware, isReachable, attributes, discovered);
			} else if (categoryID == ap.lm(-2000598022)) {
				this.makeSensor(id, id, DirigeraSensorKind.environment, label, deviceModel, firmware, isReachable, attributes, discovered);
			} else if (categoryID == ap.lm(-2000598254) || (categoryID == ap.lm(-2000598259) && (attributes.Value<string>(ap.lm(-2000598239))) == ap.lm(-2000598189))) {

				string[] patterns = new string[] { ap.lm(-2000598208), ap.lm(-2000595528), ap.lm(-2000595542) };

				for (int button = 0; button < patterns.Length; button++) {

					string pattern = patterns[button];
					
					// Support switches.
					string baseId = id + ap.lm(-2000596407) + pattern;


					if (this.GetOrAdd(baseId, () => new DirigeraButton(this, id, pattern)) is DirigeraButton remote) {
						this.setupIdentity(remote, label + ap.lm(-2000594802) + DirigeraButton.label(pattern), remote.Model, firmware, isReachable, discovered);
					}
				}
			}



			// Any kind of device, even one of no listed type, gets a battery sensor when it
			// reports a non-null battery value.
			if (attributes[ap.lm(-2000598158)] == null || attributes[ap.lm(-2000598158)].Type == JTokenType.Null) {
				return;
			}


			string relationId = item.Value<string>(ap.lm(-2000599033));

			// Devices sharing a relation id share one battery sensor; the discovered check keeps
			// it from being set up twice in one listing.
			string batteryId = (string.IsNullOrEmpty(relationId) ? id : relationId) + ap.lm(-2000598166);


			if (!discovered.Contains(batteryId)) {

				this.makeSensor(batteryId, id, DirigeraSensorKind.battery, label + ap.lm(-2000598373), ap.lm(-2000598392), firmware, isReachable, attributes, discovered);
			}
		}

		/// <summary>
		/// Make or update a sensor.
		/// </summary>
		/// <param name="id">the id from json.</param>
		/// <param name="parentId">the id of the device carrying the sensor</param>
		/// <param name="kind">the kind of sensor</param>
		/// <param name="label">the name returned from json</param>
		/// <param name="model">model</param>
		/// <param name="firmware">fw in device</param>
		/// <param name="isReachable">is Dirigera able to contact it right now.</param>
		/// <param name="attributes">the json data</param>
		/// <param name="discovered">items that were returned</param>
		private void makeSensor(string id, string parentId, DirigeraSensorKind kind, string label, string model, string firmware, bool isReachable, JObject attributes, HashSet<string> discovered)
		{
			
			// the battery is a child device attached to a parent.
			if (this.GetOrAdd(id, () => new DirigeraSensor(this, id, parentId, kind)) is DirigeraSensor sensor) {
				sensor.handleState(attributes);

				// Battery sensors, and sensors without a model, keep the model the sensor object
				// gives itself.
				this.setupIdentity(sensor, label, kind == DirigeraSensorKind.battery || model == string.Empty ? sensor.Model : model, firmware, isReachable, discovered);
			}
		}

		/// <summary>
		/// Set the identity of a device.
		/// </summary>
		/// <param name="device">device underlying object</param>
		/// <param name="label">name of device</param>
		/// <param name="model">type of device</param>
		/// <param name="firmware">fw version</param>
		/// <param name="isReachable">can the hub reach it.</param>
		/// <param name="discovered">ids found in this listing.</param>
		private void setupIdentity(SOLNOTECBaseDevice device, string label, string model, string firmware, bool isReachable, HashSet<string> discovered)
		{
			// The name is reserved through the owner on every listing, so the owner can keep names
			// unique.
			device.Name = this.Owner.displayName(this, label);


			if (model != string.Empty) {
				device.Model = model;
			}


			// Firmware is always overwritten, even with empty; the model only when a value is
			// given.
			device.FirmwareVersion = firmware;

			((IDirigeraDevice)device).isReachable = isReachable;


			discovered?.Add(device.ID);
		}

		/// <summary>
		/// Make or update a scene.
		/// </summary>
		/// <param name="scene">the data from the hub.</param>
		/// <param name="discovered">ids found in this listing.</param>
		/// <returns>the scene, or null</returns>
		private DirigeraScene MakeScene(JObject scene, HashSet<string> discovered)
		{
			string id = scene.Value<string>(ap.lm(-2000598677)) ?? string.Empty;

			string label = (((scene[ap.lm(-2000598346)] as JObject)?.Value<string>(ap.lm(-2000598564))) ?? string.Empty).Trim();



			if (id == string.Empty || label == string.Empty) {
				return null;
			}

			// An existing device of another type under this id is returned by GetOrAdd and ends
			// here as null.
			var device = this.GetOrAdd(id, () => new DirigeraScene(this, id)) as DirigeraScene;

			if (device == null) {
				return null;
			}


			device.setScene(label);

			device.setKind(scene.Value<string>(ap.lm(-2000599003)) ?? string.Empty);


			device.Name = this.Owner.displayName(this, label);


			discovered?.Add(id);
			return device;
		}

		/// <summary>
		/// Get or add to the list of devices <see cref="_devices"/> where the key is the ID.
		/// </summary>
		/// <param name="id">the id</param>
		/// <param name="factory">what to do if the device is not here.</param>
		/// <returns>the device</returns>
		private SOLNOTECBaseDevice GetOrAdd(string id, Func<SOLNOTECBaseDevice> factory)
		{
			lock (this._deviceLock) {
				SOLNOTECBaseDevice item;

				if (this._devices.TryGetValue(id, out item)) {
					return item;
				}

				// The factory runs inside the lock, so one id never gets two objects. An existing
				// object is returned whatever its type, and callers check the type themselves.
				item = factory();

				// the device inherits the delegate for the console.
				item.onConsole = this.console;

				// the device also gets the exception logging.
				item.onException = this.Owner.onException;

				// maintain list.
				this._devices[id] = item;


				return item;
			}
		}

		/// <summary>
		/// Return the devices not handed out yet, and mark them handed out.
		/// </summary>
		/// <returns>the device list</returns>
		internal List<SOLNOTECBaseDevice> baseDevices()
		{
			lock (this._deviceLock) {

				// Each device is handed out once; only handed-out devices are reported through
				// updateDevice.
				var list = this._devices.Values.Where(d => !this._discoveredIds.Contains(d.ID)).ToList();


				foreach (var device in list) {
					this._discoveredIds.Add(device.ID);
				}


				return list;
			}
		}

		/// <summary>
		/// Tell the owner that a device changed.
		/// </summary>
		/// <param name="child"></param>
		private void updateDevice(SOLNOTECBaseDevice child)
		{
			bool exists;
			
			lock (this._deviceLock) {
				exists = this._discoveredIds.Contains(child.ID);
			}

			// Only devices already handed out.
			if (exists) {
				this.Owner.update(child);
			}
		}

		/// <summary>
		/// Set and refresh the availability of a device.
		/// </summary>
		/// <param name="device">io</param>
		private void updateAvailable(SOLNOTECBaseDevice device)
		{
			IDirigeraDevice dirigeraDevice = device as IDirigeraDevice;


			// Available only when the hub is online and, for hub devices, both present in the
			// listing and reachable.
			device.isAvailable = this.isOnline && (dirigeraDevice == null || dirigeraDevice.isPresent && dirigeraDevice.isReachable);
		}

		/// <summary>
		/// Set whether the hub is up or down, and update the availability of its devices.
		/// </summary>
		/// <param name="up">is it up or down?</param>
		private void updateOnline(bool up)
		{
			// No change, no notification; only devices whose availability flips are reported.
			if (this.isOnline == up) {
				return;
			}

			console?.Invoke(ap.lm(-2000594960) + this.Address + ap.lm(-2000594802) + (up ? ap.lm(-2000595741) : ap.lm(-2000595723)));


			this.isOnline = up;


			// helps recovery from an outage; the socket can then be opened again.
			if (!up) {
				// Closing the socket on an outage lets it be opened again once the hub is back.
				this._socket?.Close(false);
			}

			foreach (SOLNOTECBaseDevice device in this.Devices) {
				bool wasAvailable = device.isAvailable;


				this.updateAvailable(device);


				if (wasAvailable != device.isAvailable) {
					this.updateDevice(device);
				}
			}
		}

		/// <summary>
		/// Open the web socket to the hub. Requires the API key.
		/// </summary>
		internal void AttemptListenStart()
		{
			console?.Invoke(ap.lm(-2000598365) + this.Address);


			if (!this.isSigned || !this.isOnline || this.disposed) {
				return;
			}


			try {
				var client = this._socket;

				if (client == null) {

					client = new CPLLCWS {
						onConsole = this.console,
						onException = this.Owner.onException,
						onOpened = this.initializeRead,
						onClosed = this.onSocketClosed,
						onMessageReceived = this.receivedMessage,
						UseOwnClient = true,
						SilentSeconds = cSilentSeconds,
					};


					// On a failed link _socket stays null, so the next attempt builds a new
					// client.
					if (!client.Link(string.Format(ap.lm(-2000598307), this.Address, this.Port))) {
						client.Dispose();


						return;
					}


					// The bearer header is fixed when the client is built; buildHttpClient drops
					// the socket so a changed key gets a fresh one.
					client.SetRequestHeader(ap.lm(-2000598286), ap.lm(-2000598298) + this.Key);


					this._socket = client;
				}

				if (!client.Connected) {
					client.Open();
				}

				// Dispose may have run while Open was in progress; the client is then disposed
				// here, since Dispose saw the old reference.
				if (this.disposed) {
					client.Dispose();
				}
			} catch (Exception e) {
				this.Owner.onException?.Invoke(ap.lm(-2000598365) + this.Address, e);
			}
		}

		/// <summary>
		/// Socket was open.
		/// </summary>
		private void initializeRead()
		{
			console?.Invoke(ap.lm(-2000598508)+ this.Address);


			this._isOpened = true;


			if (!this.disposed) {
				this.Owner.Refresh();
			}
		}

		/// <summary>
		/// Socket was closed.
		/// </summary>
		private void onSocketClosed()
		{
			console?.Invoke(ap.lm(-2000598514)+ this.Address);


			if (!this.disposed) {
				this.Owner.Refresh();
			}
		}

		/// <summary>
		/// Check the hub, or list it again and open the socket.
		/// </summary>
		internal void AttemptListenResume()
		{
			console?.Invoke(ap.lm(-2000598488) + this.Address);


			if (!this.isSigned || this.disposed) {
				return;
			}


			// _isOpened is set when the socket opens and cleared by Discover. So after each
			// (re)open, the next resume lists the hub again to pick up changes missed while the
			// socket was down. Until the socket reopens, a resume only probes the hub.
			if (this.isOnline && this.isListening && !this._isOpened) {

				this.checkReply(
					this.talk(ap.lm(-2000595187), ap.lm(-2000593042), null, 2),
					ap.lm(-2000598461),
					false
				);


				return;
			}


			// AttemptListenStart does nothing unless Discover left the hub online.
			if (this.Discover()) {
				this.AttemptListenStart();
			}
		}

		/// <summary>
		/// Receive a message from the web socket.
		/// </summary>
		/// <param name="message">contents</param>
		private void receivedMessage(string message)
		{

			this.console?.Invoke(ap.lm(-2000598449) + this.Address + ap.lm(-2000595555)+ message + ap.lm(-2000598426));

			try {

				var token = ParseJson(message);

				string type = token?.Value<string>(ap.lm(-2000599003)) ?? string.Empty;
				

				var data = token?[ap.lm(-2000598418)] as JObject;


				if (type == ap.lm(-2000597509) || type == ap.lm(-2000597524)) {

					if (data != null) {
						
						var scene = this.MakeScene(data, null);

						if (scene != null) {
							scene.isPresent = true;


							this.updateAvailable(scene);

							this.updateDevice(scene);
						}

                        this.Owner.add(this);

					}

				} else if (type == ap.lm(-2000597582) || type == ap.lm(-2000597596)) {

					this.refreshHub();

				} else if (type == ap.lm(-2000597561)) {

					// A removal without an id cannot be matched to a device, so the whole hub is
					// listed again.
					string identity = data?.Value<string>(ap.lm(-2000598677)) ?? (((token[ap.lm(-2000597717)] as JObject)?.Value<string>(ap.lm(-2000598677))) ?? string.Empty);

					if (identity == string.Empty) {
						this.refreshHub();
                    } else {
						this.markAbsent(device => device.ID == identity);
					}

				} else if (type == ap.lm(-2000597605)) {

					// A changed name needs a full listing, because names are reserved only during
					// Discover.
					if (data != null && this.UpdateListDevice(data)) {
						this.refreshHub();
                    }

				} else if (type == ap.lm(-2000597759)) {

					string identity = data?.Value<string>(ap.lm(-2000598677)) ?? string.Empty;

					if (identity != string.Empty) {
						this.markAbsent(u => u.ID == identity);
					}

				} else if (type == ap.lm(-2000597710)) {

					SOLNOTECBaseDevice device;

					lock (this._deviceLock) {
						this._devices.TryGetValue((data?.Value<string>(ap.lm(-2000598677)) ?? string.Empty) + ap.lm(-2000596407) + (data?.Value<string>(ap.lm(-2000597695)) ?? string.Empty), out device);
					}


					(device as DirigeraButton)?.raisePressed();
				}

			} catch (Exception e) {
				this.Owner.onException?.Invoke(ap.lm(-2000597646)+ this.Address, e);
			}
		}

		/// <summary>
		/// List the hub again.
		/// </summary>
		private void refreshHub()
		{
			console?.Invoke(ap.lm(-2000597650)+ this.Address);


			this.Discover();
			

			// The owner is told even when the listing failed.
			this.Owner.add(this);
		}

		/// <summary>
		/// Apply a change reported for a device.
		/// </summary>
		/// <param name="changeData">the changed device</param>
		/// <returns>whether the name changed, so the hub has to be listed again.</returns>
		private bool UpdateListDevice(JObject changeData)
		{
			string id = changeData.Value<string>(ap.lm(-2000598677)) ?? string.Empty;

			var attributes = changeData[ap.lm(-2000598894)] as JObject;

			var isReachable = changeData.Value<bool?>(ap.lm(-2000598975));


			foreach (SOLNOTECBaseDevice device in this.Devices.Where(d => d.ID == id)) {

				string before = device.ToString();


				// Reachability changes only when the message carries it.
				if (isReachable != null) {
					((IDirigeraDevice)device).isReachable = isReachable.Value;
				}


				(device as DirigeraLight)?.handleState(attributes);

				(device as DirigeraOutlet)?.handleState(attributes);

				(device as DirigeraBlind)?.updateAttributes(attributes);

				(device as DirigeraSensor)?.handleState(attributes);


				this.updateAvailable(device);


				if (device.ToString() != before) {
					this.updateDevice(device);
				}
			}
			
			
			// True when the change carries a name.
			return attributes?[ap.lm(-2000598907)] != null;
		}


		/// <summary>
		/// Mark the matching devices as no longer present.
		/// </summary>
		/// <param name="match">devices</param>
		private void markAbsent(Func<SOLNOTECBaseDevice, bool> match)
		{
			foreach (var device in this.Devices.Where(match)) {
				((IDirigeraDevice)device).isPresent = false;


				this.updateAvailable(device);


				this.updateDevice(device);
			}
		}

		/// <summary>
		/// Queue a change of attributes for a device.
		/// </summary>
		/// <param name="url">end point</param>
		/// <param name="value">attributes.</param>
		/// <param name="transition">transition time, sent when above 0.</param>
		internal void enqueue(string url, JObject value, long transition)
		{
			console?.Invoke(string.Format(ap.lm(-2000597880), new object[]{ Address, url, value?.ToString(Formatting.None), transition }));


			this.enqueue(url, new Command { body = value, transition = transition, });
		}

		/// <summary>
		/// Queue a trigger, for a scene.
		/// </summary>
		/// <param name="url">end points</param>
		internal void enqueue(string url)
		{
			console?.Invoke(ap.lm(-2000597807)+ this.Address + ap.lm(-2000594802) + url);


			this.enqueue(ap.lm(-2000597814) + url, new Command { body = new JObject() });
		}

		/// <summary>
		/// Store the change, merging it into a pending one, and queue it.
		/// </summary>
		/// <param name="url">endpoint to send the message to.</param>
		/// <param name="patch">the message</param>
		private void enqueue(string url, Command patch)
		{
			if(!this.isSigned || this.disposed) {
				return;
			}


			else if(!this.isOnline) {

				console?.Invoke(ap.lm(-2000597767)+ this.Address + ap.lm(-2000597999));


				return;
			}


			bool added = false;

			lock(this._stateChanges) {

				Command existing;

				// Merging keeps one pending command per url. Values from the new patch replace
				// values already pending, and the transition time of the latest patch wins.
				if (this._stateChanges.TryGetValue(url, out existing)) {

					// Settings that contradict the new ones are dropped before merging.
					if (patch.body[ap.lm(-2000598005)] != null) {
						existing.body.Remove(ap.lm(-2000597960));
					}

					if (patch.body[ap.lm(-2000597960)] != null) {
						existing.body.Remove(ap.lm(-2000598005));
						existing.body.Remove(ap.lm(-2000597935));
					}

					if (patch.body[ap.lm(-2000596399)] != null) {
						existing.body.Remove(ap.lm(-2000596131));
					}

					if (patch.body[ap.lm(-2000596131)] != null) {
						existing.body.Remove(ap.lm(-2000596399));
					}


					foreach(var property in patch.body.Properties().ToList()) {
						existing.body[property.Name] = property.Value;
					}

					existing.transition = patch.transition;

				} else {

					this._stateChanges[url] = patch;

					added = true;
				}

			} // lock


			// Only the first change for a url puts it in the queue; later changes merge into the
			// stored command, so one dequeue sends the merged result. If the queue refuses the
			// url, the stored command is removed so the next change can queue it again.
			if (!added || this._msgQueue.TryEnqueue(url)) return;


			console?.Invoke(ap.lm(-2000597767)+ this.Address + ap.lm(-2000597945)+ url + ap.lm(-2000597894));

			lock (this._stateChanges) this._stateChanges.Remove(url);
		}

		/// <summary>
		/// Send the pending change for a url.
		/// </summary>
		/// <param name="url">the url that was queued.</param>
		private void dequeued(string url)
		{
			if (disposed) return;

			try {
				

				Command patch;


				// The command is taken out under the lock before anything is sent. A change that
				// arrives during the send starts a new entry and a new queue item instead of being
				// lost in this one.
				lock(this._stateChanges)
					if(this._stateChanges.TryGetValue(url, out patch))
						this._stateChanges.Remove(url);
					else
						return;


				if(!this.isOnline) {
					console?.Invoke(ap.lm(-2000594960)+ this.Address + ap.lm(-2000597909)+ url + ap.lm(-2000597894));


					return;
				}



				if(url.StartsWith(ap.lm(-2000597814))) {
					// Substring(6) strips the prefix that enqueue(string) puts in front of a scene
					// url, so that prefix must stay six characters long.
					this.talk(ap.lm(-2000595047), ap.lm(-2000597091) + url.Substring(6) + ap.lm(-2000597108), null, url);


					return;
				}


				var body = patch.body;


				bool? turnOn = body.Value<bool?>(ap.lm(-2000597059));

				var path = ap.lm(-2000597082)+ url;


				// A turn-on goes out on its own before any other attribute, and a turn-off only
				// after all of them, so the other attributes are sent while the device is on.
				// Sending stops only when a send failed and the hub has since gone offline. A
				// failure while it is still online moves on to the next group.
				if(turnOn.GetValueOrDefault() && this.talk(ap.lm(-2000595859), path, jsonUpdate(body, 0L, new string[]{ ap.lm(-2000597059)}), url) == false && isOnline == false) {
					return;
				}

				// Each group is sent as a separate patch, in this order, and only when its first
				// key is pending. The third group carries two keys in one patch.
				foreach(string[] group in new string[][]{
					new string[]{ap.lm(-2000597032)},
					new string[]{ap.lm(-2000597960)},
					new string[]{ap.lm(-2000598005), ap.lm(-2000597935)},
					new string[]{ap.lm(-2000596399)},
					new string[]{ap.lm(-2000596131)}
				}) {

					// The transition time goes with the attribute patches only; on and off are
					// built with 0, so they carry none.
					if (body[group[0]] != null && talk(ap.lm(-2000595859), path, jsonUpdate(body, patch.transition, group), url) == false && isOnline == false) {
						return;
					}
				}


				if(turnOn.GetValueOrDefault() == false && turnOn.HasValue) {
					this.talk(ap.lm(-2000595859), path, jsonUpdate(body, 0L, new string[]{ ap.lm(-2000597059)}), url);
				}

			} catch(Exception e) {
				this.Owner.onException?.Invoke(ap.lm(-2000597045)+ url, e);
			}
		}

		/// <summary>
		/// Build the patch for some of the attributes.
		/// </summary>
		/// <param name="message">all the attributes.</param>
		/// <param name="transition">transition time, added when above 0.</param>
		/// <param name="properties">the attributes to send.</param>
		/// <returns>the patch.</returns>
		private static JArray jsonUpdate(JObject message, long transition, string[] properties)
		{
			// Example: a message holding a = 1 and b = 2, with properties a and c and a transition
			// of 300, gives one array element: a under the attributes key, and 300 under the
			// transition key. c is skipped because it is absent.
			var attributes = new JObject();


			foreach (var property in properties.Where(attribute => message[attribute] != null)) {
				attributes[property] = message[property];
			}


			var update = new JObject();
			
			update.Add(ap.lm(-2000598894), attributes);


			if(transition > 0L) {
				update[ap.lm(-2000597017)] = transition;
			}
			return new JArray{ update };
		}

		/// <summary>
		/// Send the command to the hub, once more if there was no answer.
		/// </summary>
		/// <param name="verb">the verb</param>
		/// <param name="url">the url</param>
		/// <param name="body">the data</param>
		/// <param name="cmd">the queued url, to display</param>
		/// <returns>success</returns>
		private bool talk(string verb, string url, JArray body, string cmd)
		{
			// A send with no answer is retried once. A second silence asks the owner to refresh.
			var reply = talk(verb, url, body, 1);


			if (reply.outcome == HttpOutcome.NoAnswer && this.disposed == false) {

				console?.Invoke(ap.lm(-2000594960)+ this.Address + ap.lm(-2000594971)+ reply.reason + ap.lm(-2000597222)+ cmd + ap.lm(-2000597241));


				reply = talk(verb, url, body, 1);
			}

			// The gating is here, if that is done too late in the call chain then things will bite back.
			Thread.Sleep(cCommandMs);


			// allowReregister is true here, so one refused command probes the hub before the token
			// is thrown away.
			if(this.checkReply(reply, verb + ap.lm(-2000594802) + cmd, true)) {
				return true;
			}


			console?.Invoke(ap.lm(-2000594960)+ this.Address + ap.lm(-2000594971)+ cmd + ap.lm(-2000597192)+ body?.ToString(Formatting.None) + ap.lm(-2000598426));


			if(reply.outcome == HttpOutcome.NoAnswer && this.disposed == false) {
				this.Owner.Refresh();
			}
			return false;
		}

		/// <summary>
		/// Result of an http transaction.
		/// </summary>
		private sealed class HttpHolder
		{
			/// <summary>
			/// Defaults read as no answer, so a path that never reached the client is never taken
			/// for success.
			/// </summary>
			public int status;

			public string text = string.Empty;

			public HttpOutcome outcome = HttpOutcome.NoAnswer;

			public string reason = ap.lm(-2000595642);
		}

		/// <summary>
		/// A pending change for a device.
		/// </summary>
		private sealed class Command
		{
			public JObject body;

			/// <summary>
			/// Transition time, sent with attribute patches when above 0.
			/// </summary>
			public long transition;
		}
	}
}
