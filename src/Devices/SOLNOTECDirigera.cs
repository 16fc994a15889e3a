/*
 * Finds Dirigera hubs by mDNS browsing and by configured IP addresses, signs in to them with
 * stored or newly paired access tokens, and publishes their blinds and buttons as devices through
 * the base class add and update callbacks. Link records the configured addresses, discovers hubs,
 * signs in the unsigned ones, starts listening, reports status and starts a 60-second check poll.
 * The check poll rediscovers when hubs are missing, offline or silent, or when a stored token has
 * no hub. A 3-second pair poll retries sign-in until every hub is signed or the five-minute
 * pairing window ends. The hub list, token map, configured and silent lists and pairing deadline
 * are guarded by sync, and discovery and sign-in are serialized by discoverLock.
 */
namespace SOLNOTEC.Devices
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using Newtonsoft.Json.Linq;
	using SOLNOTEC.BaseClass;
	using SOLNOTEC.Support;

	#region SOLNOTECDirigera

	/// <summary>
	/// Coordinates every hub: keeps the hub list and the hub-id-to-token map, and drives discovery
	/// and pairing from two polling timers.
	/// </summary>
	public class SOLNOTECDirigera : SOLNOTECBaseActions
	{
		#region Constants

		/// <summary>
		/// mDNS service type passed to the browse in discover.
		/// </summary>
		public const string service = "_ihsp._tcp";
		public const int cCheckSeconds = 60;
		public const int cPairSeconds = 3;
		public const int cPairMinutes = 5;

		#endregion
		#region Constructors

		public SOLNOTECDirigera ()
		{
			// The check timer runs check for periodic rediscovery, and the pair timer runs resign
			// to retry sign-in while a pairing window is open.
			checkPolling.onTimedout = check;
			pairPolling.onTimedout = resign;
			pairPolling.minimum = cPairSeconds;
		}

		#endregion
		#region Implementation of SOLNOTECBaseActions

		public override void Dispose ()
		{
			onConsole? .Invoke ("SOLNOTECDirigera.Dispose()");
			// Set before anything is disposed, so Link, find, SignIn, check and resign see it and
			// stop adding or publishing hubs.
			disposed = true;
			try
			{
				checkPolling.Dispose ();
				pairPolling.Dispose ();
				foreach (var hub in Hubs)
				{
					hub.Dispose ();
				}
			}
			catch (Exception ce)
			{
				onException? .Invoke ("SOLNOTECDirigera.Dispose()", ce);
			}
		}

		#endregion
		#region Events

		/// <summary>
		/// Receives the serialized token string from keys each time process stores or removes a
		/// token, so the caller can persist it and restore it later through the keys setter.
		/// </summary>
		public Action<string> onKeys;

		#endregion
		#region Public Methods

		/// <summary>
		/// set the console action function for debugging
		/// </summary>
		public void setConsole (Action<string> console)
		{
			onConsole = console;
			onConsole? .Invoke ("SOLNOTECDirigera.setConsole)");
			checkPolling.onConsole = console;
			pairPolling.onConsole = console;
			foreach (var hub in Hubs)
			{
				hub.updateConsole (console);
			}
		}

		/// <summary>
		/// check the hub credentials for an IP address and access token so the user doesn't have to press the hub action button
		/// </summary>
		public bool? checkLogin (string address, int port, string token)
		{
			onConsole? .Invoke (string.Format ("SOLNOTECDirigera.checkLogin({0}, {1})", address, port));
			try
			{
				using (var http = new SOLNOTECHttp (false, true)
				{
					onConsole = onConsole, onException = onException
				})
				{
					// A port of zero or less falls back to the default port.
					http.Link (string.Format ("http://{0}:{1}", address, port > 0 ? port : DirigeraHub.defaultPort), 5, "/v1/hub");
					// A null token is sent as an empty bearer value instead of throwing.
					http.AddBearerAuthentication (token ?? string.Empty);
					http.getString ("checkLogin", 2);
					// Ok maps to true and Refused to false; every other outcome falls through to
					// the null return, meaning the login could not be decided.
					if (http.Outcome switch
					{
						HttpOutcome.Ok => (bool?) true,
						HttpOutcome.Refused => false, _ => null
					} is bool result) return result;
				}
			}
			catch (Exception e)
			{
				onException? .Invoke ("SOLNOTECDirigera.checkLogin()", e);
			}
			return null;
		}

		/// <summary>
		/// required initialization step to discover and sign in to all Dirigera hubs
		/// </summary>
		public void Link (IEnumerable<string> addresses = null)
		{
			onConsole? .Invoke ("SOLNOTECDirigera.Link()");
			try
			{
				onBegin? .Invoke ();
				if (disposed) return;
				var valid = (addresses ?? Array.Empty<string> ()).Select (a => (a ?? string.Empty).Trim ()).Where (a => a != string.Empty).Distinct ().ToList ();
				// Each invalid address is reported, but only valid ones are kept in configured.
				foreach (var a in valid.Where (a => ! isValidAddress (a)))
				{
					onConsole? .Invoke ($"SOLNOTECDirigera.Link(): invalid hub IP address '{a}'");
					onInvalidIP? .Invoke ();
				}
				lock (sync) configured = valid.Where (isValidAddress).ToList ();
				// Discovery, sign-in and listen start run under one lock so check and SignIn
				// cannot change the hub set halfway through.
				lock (discoverLock)
				{
					discover ();
					foreach (var hub in Unsigned)
					{
						if (hub.Sign ()) process (hub);
					}
					foreach (var hub in Hubs.Where (h => h.isOnline))
					{
						if (hub.Discover ()) hub.AttemptListenStart ();
					}
				}
				// If Dispose ran during discovery, the hubs found meanwhile are disposed here
				// instead of being published.
				if (disposed)
				{
					foreach (var h in Hubs)
					{
						h.Dispose ();
					}
					return;
				}
				foreach (var h in Hubs) add (h);
				// Opens the pairing window that resign compares against UtcNow.
				lock (sync) pairUntil = DateTime.UtcNow.AddMinutes (cPairMinutes);
				isLinked = true;
				isOnline = Hubs.Any (h => h.isOnline);
				status ();
				checkPolling.Start (cCheckSeconds);
			}
			catch (Exception e)
			{
				onException? .Invoke ("SOLNOTECDirigera.Link()", e);
			}
			finally
			{
				onEnd? .Invoke ();
			}
		}

		private List<string> unassignedTokens ()
		{
			// Values of stored tokens whose hub id matches no known hub, used as candidates when a
			// new hub is activated or reactivated.
			lock (sync) return tokens.Where (isUnassigned).Select (kv => kv.Value).ToList ();
		}

		private bool isUnassigned (KeyValuePair<string, string> pair) => hubList.All (h => h.HubId != pair.Key);

		/// <summary>
		/// Stores a hub's token under its id. An empty key means the hub has no valid token: its
		/// stored token is removed, and the pairing window and pair poll restart so the user can
		/// press the hub button.
		/// </summary>
		internal void process (DirigeraHub hub)
		{
			onConsole? .Invoke ($"SOLNOTECDirigera.process ({hub})");
			if (hub.HubId == string.Empty) return;
			lock (sync)
			{
				if (hub.Key == string.Empty) tokens.Remove (hub.HubId);
				else tokens [hub.HubId] = hub.Key;
			}
			onKeys? .Invoke (keys);
			if (hub.Key != string.Empty) return;
			onInvalidToken? .Invoke ();
			lock (sync) pairUntil = DateTime.UtcNow.AddMinutes (cPairMinutes);
			pairPolling.Start (cPairSeconds);
		}

		/// <summary>
		/// Tokens serialized as "id=token" pairs joined by ';', the form that onKeys reports.
		/// </summary>
		public string keys
		{
			get
			{
				lock (sync) return string.Join (";", tokens.Select (kv => kv.Key + "=" + kv.Value));
			}
			set
			{
				lock (sync)
				{
					tokens.Clear ();
					// The setter replaces every token. Entries without '=' or with '=' first or
					// last are skipped, e.g. "a=x;=b;c;d=" keeps only a→x. Ids compare
					// case-insensitively, so a later id that differs only in case overwrites an
					// earlier one.
					foreach (var pair in (value ?? string.Empty).Split (new char [] { ';' }, StringSplitOptions.RemoveEmptyEntries))
					{
						var p = pair.IndexOf ('=');
						if (p >= 1 && p != (pair.Length - 1)) tokens [pair.Substring (0, p).Trim ()] = pair.Substring (p + 1).Trim ();
					}
				}
			}
		}

		/// <summary>
		/// this action is used to sign-in to hubs whose IP address is known but the configured access token was invalid or missing
		/// </summary>
		public List<DirigeraHub> SignIn ()
		{
			onConsole? .Invoke ("SOLNOTECDirigera.SignIn()");
			try
			{
				// After disposal, returns the current unsigned hubs without trying to sign in.
				if (disposed) return Unsigned;
				var list = new List<DirigeraHub> ();
				lock (discoverLock)
				{
					foreach (var h in Unsigned)
					{
						// Stored tokens not yet tied to a hub are tried first; the plain Sign()
						// call runs only when that returns false.
						if (h.Reactivate (unassignedTokens ()) || h.Sign ())
						{
							process (h);
							if (h.Discover ()) h.AttemptListenStart ();
							list.Add (h);
						}
					}
				}
				// Devices are published outside discoverLock, so the onAdd handlers run without
				// holding it.
				foreach (var h in list) add (h);
				isOnline = Hubs.Any (h => h.isOnline);
			}
			catch (Exception e)
			{
				onException? .Invoke ("SOLNOTECDirigera.SignIn()", e);
			}
			// The hubs still unsigned are returned, so the caller can show pressText for them.
			return Unsigned;
		}

		/// <summary>
		/// this is the mDNS browse window in seconds.
		/// </summary>
		public int discoverySeconds
		{
			get => browseSeconds;
			set => browseSeconds = value;
		}

		public string pressText (IEnumerable<DirigeraHub> hubs) => $"Press the action buttons on {string.Join (", ", hubs.Select (h => h.Address))} to sign-in.";

		/// <summary>
		/// Copy taken under sync, so callers can iterate it without holding the lock.
		/// </summary>
		public List<DirigeraHub> Hubs { get { lock (sync) return hubList.ToList (); } }

		public List<DirigeraHub> Unsigned => Hubs.Where (h => ! h.isSigned).ToList ();

		public List<string> Silent { get { lock (sync) return silentList.ToList (); } }

		/// <summary>
		/// Reports silent addresses, a missing hub or unsigned hubs through onError. The pair poll
		/// runs only while at least one hub is unsigned.
		/// </summary>
		private void status ()
		{
			onConsole? .Invoke ("SOLNOTECDirigera.Status()");
			var hubs = Hubs;
			var unsigned = hubs.Where (h => ! h.isSigned).ToList ();
			var silent = Silent;
			if (silent.Count > 0) onError? .Invoke ("No hub responded to mDNS discovery: " + string.Join (", ", silent));
			if (hubs.Count == 0) onError? .Invoke ("No Dirigera hub found by console name or mDNS discovery."); else if (unsigned.Count > 0) onError? .Invoke ("Not signed in to some hubs, devices from other hubs are not available. " + pressText (unsigned));
			if (unsigned.Count > 0) pairPolling.Start (cPairSeconds);
			else pairPolling.Stop ();
		}

		#endregion
		#region Fields

		/// <summary>
		/// Read in several methods without taking sync, so it is volatile.
		/// </summary>
		private volatile bool disposed;

		private int browseSeconds = 3;
		private readonly object sync = new ();
		private readonly List<DirigeraHub> hubList = new ();
		/// <summary>
		/// Hub id to access token, compared case-insensitively.
		/// </summary>
		private readonly Dictionary<string, string> tokens = new (StringComparer.OrdinalIgnoreCase);
		private List<string> configured = new ();
		/// <summary>
		/// Addresses where a hub was found but Activate failed, as "address" or "address:port" when
		/// the port is not the default.
		/// </summary>
		private readonly List<string> silentList = new ();
		private readonly SOLNOTECPolling checkPolling = new ();
		private readonly SOLNOTECPolling pairPolling = new ();

		#endregion

		#region MDNS Polling

		private readonly object discoverLock = new ();
		/// <summary>
		/// MinValue makes resign treat pairing as expired until Link or process sets a deadline.
		/// </summary>
		private DateTime pairUntil = DateTime.MinValue;

		private void discover ()
		{
			onConsole? .Invoke ("SOLNOTECDirigera.Discover()");
			try
			{
				List<SOLNOTECMdnsService> services;
				using (var bonjour = new SOLNOTECMdns
				{
					onConsole = onConsole, onException = onException
				})
				{
					// The browse window is at least one second even if discoverySeconds is zero or
					// negative.
					services = bonjour.Browse (service, Math.Max (1, discoverySeconds));
				}
				foreach (var s in services)
				{
					find (s.Host ?? string.Empty, s.Address ?? string.Empty, s.Port > 0 ? s.Port : DirigeraHub.defaultPort);
				}
				List<string> addresses;
				lock (sync)
				{
					addresses = configured.ToList ();
					silentList.Clear ();
				}
				foreach (var address in addresses)
				{
					var p = address.Split (new char [] { ':' });
					var port = DirigeraHub.defaultPort;
					if (p.Length > 1) int.TryParse (p [1], out port);
					find (string.Empty, p [0], port > 0 ? port : DirigeraHub.defaultPort);
				}
			}
			catch (Exception e)
			{
				onException? .Invoke ("SOLNOTECDirigera.Discover()", e);
			}
		}

		/// <summary>
		/// Matches an endpoint to a known hub or creates, activates and adds a new one. The host
		/// name is lowercased and trimmed, and an empty address is ignored.
		/// </summary>
		void find (string host, string address, int port)
		{
			onConsole? .Invoke ($"SOLNOTECDirigera.find({host}, {address}, {port})");
			if (address == string.Empty) return;
			var hostName = (host ?? string.Empty).Trim ().ToLowerInvariant ();
			DirigeraHub found;
			// Matches by host first, then by address; a known hub only has its address and port
			// updated.
			lock (sync) found = hubList.FirstOrDefault (h => hostName != string.Empty && h.Host == hostName) ?? hubList.FirstOrDefault (h => h.Address == address);
			if (found != null)
			{
				found.UpdateAddress (hostName, address, port);
				return;
			}
			var hub = new DirigeraHub (this, hostName, address, port);
			hub.updateConsole (onConsole);
			// The new hub is tried with tokens not yet tied to any hub, and that result decides
			// whether it is kept or counted as silent.
			var validated = hub.Activate (unassignedTokens ());
			DirigeraHub foundID = null;
			lock (sync)
			{
				if (! validated) silentList.Add (port == DirigeraHub.defaultPort ? address : $"{address}:{port}");
				else
				{
					// A validated hub whose id is already listed, for example the same hub reached
					// at a new address, is a duplicate: the new object is disposed and the
					// existing hub takes the new address.
					foundID = hubList.FirstOrDefault (h => h.HubId == hub.HubId);
					if (foundID == null && ! disposed) hubList.Add (hub);
				}
			}
			if (validated && foundID == null && ! disposed) return;
			onConsole? .Invoke ($"SOLNOTECDirigera.find({address}:{port}) discarded hub {(validated ? "duplicate" : "not validated")}");
			hub.Dispose ();
			foundID? .UpdateAddress (hostName, address, port);
		}

		static bool isValidAddress (string address)
		{
			var p = (address ?? string.Empty).Split (new char [] { ':' });
			return p.Length <= 2 && IPAddress.TryParse (p [0], out _) && (p.Length == 1 || (int.TryParse (p [1], out var port) && port > 0 && port < 65536));
		}

		/// <summary>
		/// request an immediate check of the hubs
		/// </summary>
		public void Refresh ()
		{
			onConsole? .Invoke ("SOLNOTECDirigera.Refresh()");
			checkPolling.PollNow ();
		}

		#endregion
		#region Asynchronous Completions

		private void check ()
		{
			onConsole? .Invoke ("SOLNOTECDirigera.Check()");
			try
			{
				if (disposed) return;
				List<DirigeraHub> refresh;
				lock (discoverLock)
				{
					// Rediscovery runs when there are no hubs, when any hub is offline, or when
					// needsDiscovery finds silent addresses or stored tokens without a hub.
					if (Hubs.Count == 0 || Hubs.Any (h => ! h.isOnline) || needsDiscovery ()) discover ();
					refresh = Hubs.Where (h => h.isOnline).ToList ();
					foreach (var h in refresh) h.AttemptListenResume ();
					isOnline = Hubs.Any (h => h.isOnline);
				}
				// Devices of online hubs are published again on each check, so onAdd handlers must
				// accept devices they have seen before.
				foreach (var h in refresh) add (h);
			}
			catch (Exception e)
			{
				onException? .Invoke ("SOLNOTECDirigera.Check()", e);
			}
		}
		/// <summary>
		/// True when some address stayed silent or some stored token's hub id matches no listed
		/// hub.
		/// </summary>
		private bool needsDiscovery () { lock (sync) return ((silentList.Count > 0) || (tokens.Keys.Any (isUndiscovered))); }

		private bool isUndiscovered (string hubID) => hubList.All (o => o.HubId != hubID);

		/// <summary>
		/// after completion of the hub sign-in button instruction, try and connet and get all hub IDs and access tokens
		/// </summary>
		private void resign ()
		{
			onConsole? .Invoke ("SOLNOTECDirigera.Resign()");
			try
			{
				if (disposed) return;
				bool expired;
				// Before the deadline each tick tries SignIn. The pair poll stops once the window
				// has expired or no hub is left unsigned.
				lock (sync) expired = DateTime.UtcNow >= pairUntil;
				if (! expired) SignIn ();
				if (expired || Unsigned.Count == 0)
				{
					pairPolling.Stop ();
				}
			}
			catch (Exception e)
			{
				onException? .Invoke ("SOLNOTECDirigera.Resign()", e);
			}
		}

		#endregion

		#region Callbacks

		/// <summary>
		/// With one hub or none, names pass through unchanged. With more, they are prefixed by the
		/// hub name, e.g. "Hall" and "Blind" give "Hall Blind", and Trim drops the space when the
		/// hub name is empty.
		/// </summary>
		internal string displayName (DirigeraHub hub, string name)
		{
			int hubQuantity;
			lock (sync) hubQuantity = hubList.Count;
			if (hubQuantity <= 1) return name;
			return (hub.Name + " " + name).Trim ();
		}

		internal void add (DirigeraHub hub)
		{
			onConsole? .Invoke ($"SOLNOTECDirigera.add({hub}).");
			// Raises onAdd once for each device the hub returns.
			foreach (var device in hub.baseDevices ())
			{
				onConsole? .Invoke ($"SOLNOTECDirigera.add({device}).");
				onAdd? .Invoke (device);
			}
		}

		internal void update (SOLNOTECBaseDevice device)
		{
			onConsole? .Invoke ($"SOLNOTECDirigera.update({device}).");
			onUpdate? .Invoke (device);
		}

		#endregion
	}

	#endregion
	#region DirigeraBlind

	public class DirigeraBlind : SOLNOTECCoverDevice, IDirigeraDevice
	{
		#region Constructors

		/// <summary>
		/// Starts as fully opened at position 1, available and initialized, until updateAttributes
		/// reports the hub's values.
		/// </summary>
		internal DirigeraBlind (DirigeraHub hub, string id)
		{
			Hub = hub;
			ID = id;
			Address = hub.Address;
			Manufacturer = "IKEA";
			Model = "blockDataCurtain";
			Category = SOLNOTECCoverCat.shade;
			hasPosition = true;
			hasTransition = true;
			state = SOLNOTECMoveState.opened;
			position = 1;
			isAvailable = true;
			isInitialized = true;
		}

		#endregion

		#region IDirigeraDevice Properties

		public DirigeraHub Hub { get; private set; }

		public string DeviceId => ID;

		public string BaseName { get; internal set; } = string.Empty;

		public int Level { get; private set; } = 0;

		public string Moving { get; private set; } = string.Empty;

		public bool isPresent { get; set; } = true;

		public bool isReachable { get; set; } = true;

		#endregion

		#region Object Implementation

		public override string ToString () => $"{{\"{nameof (Name)}\":\"{ID}\",\"{nameof (Model)}\":\"{Name}\",\"{nameof (Category)}\":\"{(isAvailable ? "" : "unavailable")}{state}{position}{Level}{Moving}\"}}";

		#endregion

		#region Polled Communication with Hub

		/// <summary>
		/// update a Dirigera device from a Dirigera device object
		/// </summary>
		internal void updateCapabilities (JObject attributes)
		{
			onConsole? .Invoke ("DirigeraBlind.update() for " + ID);
			// hasStop is true only when the capability actions include "moving". Missing
			// capabilities leave it unchanged.
			var actions = ((attributes? ["capabilities"] as JObject)? ["actions"] as JArray)?.Select (j => j.Value<string> ()).ToList ();
			if (actions != null) hasStop = actions.Contains ("moving");
		}

		/// <summary>
		/// update a Dirigera device from a Dirigera device object
		/// </summary>
		internal void updateAttributes (JObject attributes)
		{
			onConsole? .Invoke ("DirigeraBlind.update() for " + ID);
			if (attributes == null) return;
			try
			{
				var position = attributes.Value<double?> ("position");
				var moving = attributes.Value<string> ("moving");
				if (position.HasValue)
				{
					// The hub position is rounded and clamped to 0..100, and the base position is
					// its inverse, e.g. Level 30 gives position 0.7.
					Level = (int) Math.Max (0, Math.Min (100, Math.Round (position.Value)));
					this.position = 1 - (Level / 100d);
				}
				if (moving != null) Moving = moving;
				// Moving up with a level above 0 means opening, and moving down with a level below
				// 100 means closing. Otherwise the level decides: 100 is closed, 0 is opened, and
				// anything between is partially opened.
				if (Moving == "moveUp" && Level > 0) state = SOLNOTECMoveState.opening; else if (Moving == "moveDown" && Level < 100) state = SOLNOTECMoveState.closing; else state = Level >= 100 ? SOLNOTECMoveState.closed : Level <= 0 ? SOLNOTECMoveState.opened : SOLNOTECMoveState.partiallyOpened;
				// isOn is true only when the blind is fully closed.
				isOn = (state == SOLNOTECMoveState.closed);
			}
			catch (Exception e)
			{
				onException? .Invoke ($"DirigeraBlind.update() for {ID}", e);
			}
		}

		#endregion

		#region Base Commands

		public override void setOpen ()
		{
			onConsole? .Invoke ($"DirigeraBlind.setOpen() for {ID}");
			move (1);
		}

		public override void setClose ()
		{
			onConsole? .Invoke ($"DirigeraBlind.setClose() for {ID}");
			move (0);
		}

		public override void setPosition (double value)
		{
			onConsole? .Invoke ($"DirigeraBlind.setPosition({ID}, {value}).");
			move (value);
		}

		public override void setStop ()
		{
			onConsole? .Invoke ($"DirigeraBlind.setStop() for {ID}, stop={hasStop}.");
			if (! hasStop) return;
			// The local state is changed at once, before the hub reports the stop.
			Moving = "moveStop";
			state = SOLNOTECMoveState.stopped;
			Hub.enqueue (ID, new JObject
			{
				{ "moving","moveStop" }
			}, 0);
		}

		#endregion

		#region Instance Members

		void move (double value)
		{
			// The value is clamped to 0..1 and inverted into a hub level, e.g. 0.25 gives target
			// 75. With Level 40 the state becomes closing, and an equal target leaves the state
			// unchanged. setOpen sends 0 and setClose sends 100.
			var p = value < 0 ? 0 : value > 1 ? 1 : value;
			var target = (int) Math.Round ((1 - p) * 100);
			state = target > Level ? SOLNOTECMoveState.closing : target < Level ? SOLNOTECMoveState.opening : state;
			Hub.enqueue (ID, new JObject
			{
				{ "blindsLevel",target }
			}, 0);
		}

		#endregion
	}

	#endregion

	#region DirigeraButton

	public class DirigeraButton : SOLNOTECButtonDevice, IDirigeraDevice
	{
		#region Constants

		public const string single = "singlePress";
		public const string twice = "doublePress";
		public const string held = "longPress";

		#endregion
		#region Constructors

		internal DirigeraButton (DirigeraHub hub, string deviceId, string pattern)
		{
			this.Hub = hub;
			this.DeviceId = deviceId;
			this.Pattern = pattern;
			// The ID joins device id and pattern, so one hub device gives a separate button for
			// each press pattern.
			ID = deviceId + "/" + pattern;
			this.Address = hub.Address;
			this.Manufacturer = "IKEA";
			this.Model = "blockDataActionButton";
			isAvailable = true;
			isInitialized = true;
		}

		#endregion

		#region IDirigeraDevice Properties

		public DirigeraHub Hub { get; private set; }

		public string DeviceId { get; private set; }

		public string Pattern { get; private set; }

		public bool isPresent { get; set; } = true;

		public bool isReachable { get; set; } = true;

		/// <summary>
		/// The three pattern constants map to the same text, and any other pattern gives
		/// "unsupportedPress".
		/// </summary>
		public static string label (string pattern) => pattern switch
		{
			single => "singlePress", held => "longPress",
			twice => "doublePress", _ => "unsupportedPress"
		};

		#endregion

		#region Object Implementation

		public override string ToString () => $"{{\"{nameof (Name)}\":\"{ID}\",\"{nameof (Model)}\":\"{Name}\" Action, \"{nameof (state)}\":\"{(isAvailable ? "" : "unavailable " )}";

		#endregion

		#region Actions

		/// <summary>
		/// Called for a press of this button's pattern and forwarded to the onPressed subscribers.
		/// </summary>
		internal void raisePressed ()
		{
			onConsole? .Invoke ($"DirigeraButton => {Name} pressed");
			onPressed? .Invoke (this);
		}

		public override void setPress ()
		{
			// Only logs the request. No command is sent to the hub.
			onConsole? .Invoke ($"DirigeraButton => {Name} => press is postponed until #run-data");
		}

		public Action<DirigeraButton> onPressed;

		#endregion
	}

	#endregion
}
