/*
 * Connects a hub client to the driver platform. The constructor first builds the configuration IO,
 * then creates the hub client and wires its callbacks. Activating a configuration, or updating the
 * first platform step, runs relink: it loads saved keys and the configured addresses, links the
 * hub, waits for unsigned hubs to sign in, and reports any hub that is missing, silent or not yet
 * authorized. Devices reported by the hub arrive through nativeDevice, which wraps each one in a
 * paired entity chosen by its type. Two locks keep linking runs apart and stop device additions
 * from racing the end-of-link flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.SDK;
using System.Reflection;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Dirigera.Platform
{
	public class Platform : CPLLCSDKPlatform
	{
		private SOLNOTECDirigera hub;
		/// <summary>
		/// True only while relink is inside its Link call. During that time nativeDevice skips its
		/// own onEnd, because relink's finally block calls onEnd once when linking ends.
		/// </summary>
		private bool processingLinkedPending;
		private bool reconnectAttempt;
		/// <summary>
		/// Thread id of the first relink while it is linking, otherwise 0. onInvalidIP compares the
		/// current thread with it to decide whether to flag the address field or raise a global
		/// error.
		/// </summary>
		private int iFocusIP;
		/// <summary>
		/// Volatile because Dispose sets it on one thread while relink and nativeDevice read it on
		/// others.
		/// </summary>
		private volatile bool shuttingDown;
		/// <summary>
		/// Guards processingLinkedPending and the onEnd calls so that device additions and the end
		/// of linking never interleave.
		/// </summary>
		private readonly object coreUpdateLock = new object();
		/// <summary>
		/// Keeps relink runs one at a time, whether they come from configuration or from linkAgain
		/// retries.
		/// </summary>
		private readonly object processingLinked = new object();

		public Platform ( DriverControllerCreationArgs args, DriverImplementationResources resources ) : base ( args, resources, controller, AssemblyInformation.AssemblyName, AssemblyInformation.AssemblyVersion )
		{
			try
			{
				// Must run first: keysCapture later stores keys through the Io and
				// ConfigurationController built here.
				this.hControllerInitialization();		//Interface building, Isolated io and Config construction
				this.hControllerConstruction();			//Native Implementation/code
			}
			catch(Exception e) { onException ( "Constructor", e ); }
		}
		private static SOLNOTECBaseDevice controller = new SOLNOTECBaseDevice() { Name = "SOLNOTEC.SDK.Dirigera.Platform", URL = "<https://releases.example/sdk-dirigera/latest>" };
//#######################################################################################################################################################
//# Section: State Operation ##################################################################################
//#######################################################################################################################################################
		public override void Dispose()
		{
			onConsole?.Invoke("SDK Dirigera: Platform - Diposing.");
			// Set before the hub is disposed, so callbacks that arrive during disposal return
			// early in relink and nativeDevice.
			this.shuttingDown = true;
			this.hub?.Dispose();
			base.Dispose();
		}
		protected override void handleDebug ()
		{
			onConsole?.Invoke("SDK Dirigera: Platform - Setting debugging on.");
			base.handleDebug();
			// Null-conditional because hub stays null if construction threw.
			hub?.setConsole( onConsole );
		}
//#######################################################################################################################################################
//# Inputs Control
//#######################################################################################################################################################
		private void hControllerInitialization()
		{
			onConsole?.Invoke("SDK Dirigera: Platform - Initializing");
			this.setIO(new CPLLCIO(this.IoMap, this.ConfigurationItemIds));
			if( isResimulation() ) this.Io.onConsole = toConsole;
			this.Io.onException = onException;
//############################################
			this.Io.addStep( CPLLCIO.platformSteps[0] );
			this.Io.addLM( controller.URL );
			this.Io.addString( CPLLCIO.devices, "Hub IP Address", "IP Address", string.Empty, false, false );
			this.Io.errorsOn( "Error", CPLLCIO.devices );
			// Holds the keys written by keysCapture. relink reads them back while the hub is not
			// linked.
			this.Io.addSaved<string>( CPLLCIO.link, string.Empty );
			this.Io.addNativeShades();
			this.Io.addAsLights();
//############################################
			CPLLCIO.fillIn ( this.Io.Args.Definition.Items );
			// Configuration changes are routed to ApplyConfigurationItems below.
			this.ConfigurationController = new DelegateDataDrivenConfigurationController ( this.Io.Args, this.ApplyConfigurationItems, null, null );
			this.Io.ConfigurationController = this.ConfigurationController;
		}
		private void hControllerConstruction()
		{
			onConsole?.Invoke("SDK Dirigera: Platform - Building");
			hub = new SOLNOTECDirigera();
			hub.onException = onException;
			hub.onError = onError;
			hub.onInvalidIP = onInvalidIP;
			hub.onAdd = nativeDevice;
			hub.onUpdate = onUpdate;
			hub.onKeys = keysCapture;
			hub.setConsole ( onConsole );
		}

		protected override ConfigurationItemErrors ApplyConfigurationItems ( DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values )
		{
			onConsole?.Invoke($"{AssemblyInformation.AssemblyName}: Platform({action}):{stepId}");
			try
			{
				// The "done" step returns null at once and applies nothing.
				if ( stepId == "done" )
					return null;
				base.ApplyConfigurationItems ( action, stepId, values );  //Set platform io without colliding with instances and users structure.
				// Example: UpdateConfiguration on any step other than the first platform step
				// gives false, so no relink runs.
				bool restart = action == DataDrivenConfigurationController.ApplyConfigurationAction.ActivateConfiguration ||  ( action == DataDrivenConfigurationController.ApplyConfigurationAction.UpdateConfiguration && stepId == CPLLCIO.platformSteps[0] ) ;
				// Because reconnectAttempt is set on every pass, only the very first call can have
				// reconnect false. For a first ActivateConfiguration that means relink skips the
				// sign-in wait.
				bool reconnect = this.reconnectAttempt || action == DataDrivenConfigurationController.ApplyConfigurationAction.UpdateConfiguration ;
				this.reconnectAttempt= true;
				// A relink starts only when currentValues is empty.
				if( restart && this.currentValues.Count==0 )
					this.relink(true,reconnect);
			}
			catch ( Exception e ) { onException ( "Config Change", e ); }
			
			return this.handleApplyConfigurationItemsReturn();
		}
		private void relink( bool first, bool reconnect )
		{
			onConsole?.Invoke($"{AssemblyInformation.AssemblyName}: relink({first})");
			try
			{
				lock( this.processingLinked )
				{	
					if( this.shuttingDown ) return;
					lock ( this.coreUpdateLock )
						this.processingLinkedPending = true;
					List<string> insufficient;
					List<string> silent;
					List<DirigeraHub> foundHubs;
					string message;
					try
					{
						// Only a first-pass relink records its thread. Retries store 0, and a
						// managed thread id is never 0, so a retry can never match in onInvalidIP.
						this.iFocusIP = first ? Thread.CurrentThread.ManagedThreadId : 0 ;
						if ( !this.hub.isLinked ) {
							// Once the hub is linked, the saved keys are not reloaded.
							this.hub.keys = this.Io.getSaved<string> ( CPLLCIO.link, string.Empty ) ?? string.Empty;
						}
						// An empty address field gives an empty sequence, not one blank address.
						IEnumerable<string> ipAddresses = this.Io.getString ( CPLLCIO.devices ).Split ( new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries );
						this.hub.Link ( ipAddresses );
					}
					finally
					{
						this.iFocusIP = 0;
						lock ( this.coreUpdateLock )
						{
							this.processingLinkedPending = false;
							// Runs under coreUpdateLock so that a nativeDevice call cannot slip in
							// between clearing the flag and onEnd.
							this.onEnd ();
						}
					}
					if ( this.shuttingDown ) return;
					foundHubs = this.hub.Hubs;
					var unsignedHubs = this.hub.Unsigned;
					var signInDeadline = DateTime.UtcNow.AddSeconds ( 30 );
					// Retries SignIn every 2 seconds, roughly 15 times at most, until every hub is
					// signed in, shutdown starts, or 30 seconds pass. This happens only when
					// reconnect is true.
					while ( reconnect && unsignedHubs.Count > 0 && !this.shuttingDown && DateTime.UtcNow < signInDeadline )
					{
						Thread.Sleep ( 2000 );
						unsignedHubs = this.hub.SignIn ();
					}
					silent = this.hub.Silent;
					insufficient = new List<string> ();
					if ( silent.Count > 0 )
						insufficient.Add ( "No access nor keys for: " + string.Join ( ", ", silent ) );
					// "No hubs found" replaces the authorization message, because unsigned hubs
					// are checked only when at least one hub was found.
					if ( foundHubs.Count == 0 )
						insufficient.Add ( "No Dirigera hubs found at the supplied addresses" );
					else if ( unsignedHubs.Count > 0 )
						insufficient.Add ( "You haven't authorized the connection to Dirigera hub(s): Press the Action Button on take effect. Try again within a minute (" + this.hub.pressText ( unsignedHubs ) ) ;
					// With no problems the message is null and linking finishes through linkDone.
					message = insufficient.Count == 0 ? null : string.Join ( "; ", insufficient );
					if ( message == null ) {
						linkDone();
						return;
					}
					// A first pass attaches the message to the address field. Later passes raise
					// it as a global error.
					if( first ) {
						noAnswer ( CPLLCIO.devices, message );	//(Conditional message => Focusing to the IO insted of Global Message)
					} else {
						onError ( "Link: " + message );   //Conditional message.
					}

					// Schedules the parameterless relink, which retries with first and reconnect
					// both false.
					this.linkAgain ( relink );
				}
			}
			catch ( Exception e ) { onException ( "Relinking",e ); }
		}
		private void onInvalidIP()
		{
			int current = Thread.CurrentThread.ManagedThreadId;
			onConsole?.Invoke($"{AssemblyInformation.AssemblyName}: onInvalidIP({current} vs {this.iFocusIP})");
			//We don't know from where the exception comes but we felt confident to just trust 
			//that  invalidIPAddress() is dedicated to the Thread we put ourself onto. Therefore, if we
			//end up focusing the right IO elements, or not, that's ok. Won't end up pushing onto the 
			//wrong one, which is the security focus.
			if ( current == this.iFocusIP )
				invalidIPAddress ();
			else
				onError ( "Link: Host configuration has invalid IP Address(es)." );
		}
		private void relink()
		{
			onConsole?.Invoke("SDK Dirigera: relink inside Linking Thread");
			relink ( false,false );
		}
		/// <summary>
		/// Hub callback that receives new keys.
		/// </summary>
		private void keysCapture(string key)
		{
			onConsole?.Invoke("SDK Dirigera: keysCapture");
			// relink reads this saved value back into hub.keys when it next links an unlinked hub.
			try { this.Io.storeSaved<string> ( CPLLCIO.link  , key ?? string.Empty, this.ConfigurationController ); }	// This config value contains only the keys for the interconnects.
			catch ( Exception e ) { onException ( "keysCapture",e ); }
		}
//#######################################################################################################################################################
//# Exchange to the device/entity model
//#######################################################################################################################################################
		private void nativeDevice ( SOLNOTECBaseDevice subdevice )
		{
			onConsole?.Invoke($"SDK Dirigera: nativeDevice: {subdevice.ID}:{subdevice.Name}");
			try
			{
				lock ( this.coreUpdateLock )
				{
					// Devices that filterPairedDevice accepts are skipped, and so is everything
					// once shutdown has begun.
					if( this.shuttingDown || this.filterPairedDevice ( subdevice ) ) return ;
					IPlatformExtension d = null;
					switch( subdevice ) {
						case DirigeraLight light:
							d = new CPLLCSDKPairedLight (this, light, this.isResimulation(), null ); break;
						case DirigeraOutlet outlet:
							d = new CPLLCSDKPairedOutlet (this, outlet, this.isResimulation() ); break;
						case DirigeraBlind shade:
							d = new CPLLCSDKPairedShade (this, shade, this.isResimulation(), this.useNativeShades, shade.hasPosition ); break;
						case DirigeraScene scene:
							d = new CPLLCSDKPairedButton ( this, scene, this.isResimulation() ); break;
						case DirigeraSensor sensor:
							// Environment sensors break out with d still null, so no entity is
							// created for them.
							if( sensor.Kind == DirigeraSensorKind.environment ) break;
							d = new CPLLCSDKPairedBinarySensor (this, sensor, this.isResimulation(),  sensor.TextOn, sensor.TextOff ); break;
						case DirigeraButton button:
							var dButton = new CPLLCSDKPairedButton(this, button, this.isResimulation());
							// Each press schedules momentarySignal 300 ms later on a continuation,
							// outside coreUpdateLock. The press argument is ignored.
							button.onPressed = ( e ) => {  Task.Delay(300).ContinueWith(t => dButton.momentarySignal());  };
							d = dButton; break;
						default: break;
					}
					if ( d == null ) return;
					establishPairedDevice( d, subdevice, d.UxCategory );
					// A device added outside a link run calls onEnd itself. During relink, the
					// finally block makes that single call instead.
					if( !this.processingLinkedPending ) onEnd();
				}
			}
			catch ( Exception e ) { onException ( "Add device",e); }
		}
	}
}
