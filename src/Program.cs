/*
 * Changes the processor performance setting of one power plan by running powercfg.exe several
 * times in a row. First it parses the command-line switches and turns the scheme and power source
 * into an index from 0 to 5. It then reads the current procperf value and passes it through up to
 * three /ppmperf /encode calls. Each call takes the previous call's output as its base. The final
 * value is written back with -setpossiblevalue, and in verbose mode it is read back and decoded. A
 * single Process object is reused for every call, and each call's output is read only after that
 * process has exited.
 */
using System;
using System.Diagnostics;

namespace SetProcPM
{
	class Program
	{
		static void Main( string[] args )
		{
			Boolean verbose = false;
			Boolean help = false;
			// An empty string means the switch was not given, and later steps test for "" to skip
			// optional work.
			String schemeName = "";
			String powerTypeName = "";
			String domainOnOff = "";
			String increasePolicy = "";
			String decreasePolicy = "";
			String version = "1.0.0";
			int iPowerScheme = 0;
			int iDomainPolicyEnable = 0;
			int iIncreasePolicy = 0;
			int iDecreasePolicy = 0;


			// This array is indexed by iPowerScheme, so its order must match the mapping that sets
			// that index further down.
			String[] schemeAndTypes = { "Power Saver AC", "Power Saver DC", "Balanced AC", "Balanced DC", "High Perf. AC", "High Perf. DC" };

			// Check for arguments
			if ( args.Length > 0 )
			{
				// Loop through each argument
				foreach ( String argument in args )
				{
					// Set the should display information flag
					if ( ( argument.ToUpper() ) == "/V" )
					{
						verbose = true;
					}
					else if ( ( argument.ToUpper().IndexOf( "/SCHEME" ) ) > -1 )
					{
						schemeName = argument.Substring( argument.IndexOf( "=" ) + 1 ).ToUpper();
					}
					else if ( ( argument.ToUpper().IndexOf( "/POWER" ) ) > -1 )
					{
						powerTypeName = argument.Substring( argument.IndexOf( "=" ) + 1 ).ToUpper();
						if ( ( powerTypeName != "AC" ) && ( powerTypeName != "DC" ) )
						{
							Console.WriteLine( "Please specify a valid power value: AC or DC." );
							help = true;
						}
					}
					else if ( ( argument.ToUpper().IndexOf( "/DOMAIN" ) ) > -1 )
					{
						domainOnOff = argument.Substring( argument.IndexOf( "=" ) + 1 ).ToUpper();
						if ( ( domainOnOff != "ON" ) && ( domainOnOff != "OFF" ) )
						{
							Console.WriteLine( "Please specify a valid domain value: on or off." );
							help = true;
						}
					}
					else if ( ( argument.ToUpper().IndexOf( "/INC" ) ) > -1 )
					{
						increasePolicy = argument.Substring( argument.IndexOf( "=" ) + 1 ).ToUpper();
						if ( ( increasePolicy != "SINGLE" ) && ( increasePolicy != "IDEAL" ) && ( increasePolicy != "ROCKET" ) )
						{
							Console.WriteLine( "Please specify a valid increment value: single, ideal or rocket." );
							help = true;
						}
					}
					else if ( ( argument.ToUpper().IndexOf( "/DEC" ) ) > -1 )
					{
						decreasePolicy = argument.Substring( argument.IndexOf( "=" ) + 1 ).ToUpper();
						if ( ( decreasePolicy != "SINGLE" ) && ( decreasePolicy != "IDEAL" ) && ( decreasePolicy != "ROCKET" ) )
						{
							Console.WriteLine( "Please specify a valid decrement value: single, ideal or rocket." );
							help = true;
						}
					}
					else if ( ( argument.ToUpper() ) == "/?" )
					{
						Console.WriteLine( "VERSION: " + version );
						Console.WriteLine( "This program changes the processor power management settings" );
						Console.WriteLine( "SetProcPM usage:" );
						Console.WriteLine( "SetProcPM /Scheme=scheme_name /Power=ac_battery [/Domain=on_off_state] [/Inc=cState] [/Dec=cState] [/V] [/?]" );
						Console.WriteLine( "where:" );
						Console.WriteLine( "/Scheme =\"High\", \"Bal\", or \"Saver\"." );
						Console.WriteLine( "/Power = \"AC\", or \"DC\"." );
						Console.WriteLine( "/Domain = \"on\", or \"off\"." );
						Console.WriteLine( "/Inc = \"Single\", \"Ideal\", or \"Rocket\"." );
						Console.WriteLine( "/Dec = \"Single\", \"Ideal\", or \"Rocket\"." );
						Console.WriteLine( "/V = verbose mode." );
						Console.WriteLine( "/? = this screen (help)" );
						help = true;
						// After the help text is printed, the remaining arguments are not parsed.
						break;
					}
				}
			}

			// An invalid value for any switch, or /?, ends the program before powercfg.exe is ever
			// run.
			if ( help )
			{
				return;
			}

			// Only scheme and power are required; domain, increase and decrease are optional and
			// each adds one encode step.
			if ( ( schemeName == "" ) || ( ( schemeName != "HIGH" ) && ( schemeName != "BAL" ) && ( schemeName != "SAVER" ) ) )
			{
				Console.WriteLine( "A valid power scheme must be specified: high, bal or saver." );
				return;
			}

			if ( ( powerTypeName == "" ) || ( ( powerTypeName != "AC" ) && ( powerTypeName != "DC" ) ) )
			{
				Console.WriteLine( "A valid power value must be specified: AC OR DC." );
				return;
			}

			// The index equals twice the scheme position (saver 0, bal 1, high 2) plus 1 for DC;
			// for example, BAL with DC gives 2*1+1 = 3, which is "Balanced DC" in schemeAndTypes.
			if ( ( powerTypeName == "AC" ) && ( schemeName == "SAVER" ) )
			{
				iPowerScheme = 0;
			}
			else if ( ( powerTypeName == "DC" ) && ( schemeName == "SAVER" ) )
			{
				iPowerScheme = 1;
			}
			else if ( ( powerTypeName == "AC" ) && ( schemeName == "BAL" ) )
			{
				iPowerScheme = 2;
			}
			else if ( ( powerTypeName == "DC" ) && ( schemeName == "BAL" ) )
			{
				iPowerScheme = 3;
			}
			else if ( ( powerTypeName == "AC" ) && ( schemeName == "HIGH" ) )
			{
				iPowerScheme = 4;
			}
			else if ( ( powerTypeName == "DC" ) && ( schemeName == "HIGH" ) )
			{
				iPowerScheme = 5;
			}

			// OFF maps to 1 and ON keeps the default of 0.
			if ( ( domainOnOff == "OFF" ) )
			{
				iDomainPolicyEnable = 1;
			}
			// IDEAL gives 0, SINGLE gives 1 and ROCKET gives 2. When no policy is given the value
			// stays 0, but its encode step is then skipped.
			if ( ( increasePolicy == "IDEAL" ) )
			{
				iIncreasePolicy = 0;
			}
			else if ( ( increasePolicy == "SINGLE" ) )
			{
				iIncreasePolicy = 1;
			}
			else if ( ( increasePolicy == "ROCKET" ) )
			{
				iIncreasePolicy = 2;
			}

			if ( ( decreasePolicy == "IDEAL" ) )
			{
				iDecreasePolicy = 0;
			}
			else if ( ( decreasePolicy == "SINGLE" ) )
			{
				iDecreasePolicy = 1;
			}
			else if ( ( decreasePolicy == "ROCKET" ) )
			{
				iDecreasePolicy = 2;
			}

			// Create the new process
			Process process = new Process();

			// Setup the proccess start info
			process.StartInfo.UseShellExecute = false;
			// Standard output is redirected so the value printed by powercfg.exe can be captured
			// as text.
			process.StartInfo.RedirectStandardOutput = true;

			// Set the application to run
			process.StartInfo.FileName = "powercfg.exe";

			// Set the arguments to pass to the application
			process.StartInfo.Arguments = "-getpossiblevalue SUB_PROCESSOR procperf " + iPowerScheme;

			// Do not show a window console
			process.StartInfo.CreateNoWindow = true;

			// Start the process
			process.Start();

			// Wait for the process to exit
			process.WaitForExit();

			String output = process.StandardOutput.ReadToEnd();
			// Only the text after the last colon is kept. If there is no colon, LastIndexOf
			// returns -1 and the whole trimmed output is used.
			output = output.Substring( output.LastIndexOf( ":" ) + 1 );
			output = output.Trim();
			if ( verbose )
			{
				Console.WriteLine( "Current " + schemeAndTypes[ iPowerScheme ] + " value: " + output );
			}
			// Each encode step uses the current output as its base and replaces it with powercfg's
			// trimmed output. The domain, increase and decrease changes therefore build on one
			// another in that order.
			if ( domainOnOff != "" )
			{
				// encode PPMPERF domain accounting policy
				process.StartInfo.FileName = "powercfg.exe";
				process.StartInfo.Arguments = "/ppmperf /encode /base " + output + " /domainaccountingpolicy " + iDomainPolicyEnable;

				// Do not show a window console
				process.StartInfo.CreateNoWindow = true;

				// Start the process
				process.Start();

				// Wait for the process to exit
				process.WaitForExit();

				// Unlike the read step, the encode output is not cut at a colon; the whole trimmed
				// text becomes the next base.
				output = process.StandardOutput.ReadToEnd();
				output = output.Trim();
				if ( verbose )
				{
					Console.WriteLine( "Encoded value for " + schemeAndTypes[ iPowerScheme ] + ": " + output );
				}
			}

			if ( increasePolicy != "" )
			{
				// encode PPMPERF increase policy
				process.StartInfo.FileName = "powercfg.exe";
				process.StartInfo.Arguments = "/ppmperf /encode /base " + output + " /increasepolicy " + iIncreasePolicy;

				// Do not show a window console
				process.StartInfo.CreateNoWindow = true;

				// Start the process
				process.Start();

				// Wait for the process to exit
				process.WaitForExit();

				output = process.StandardOutput.ReadToEnd();
				output = output.Trim();
				if ( verbose )
				{
					Console.WriteLine( "Encoded value for " + schemeAndTypes[ iPowerScheme ] + ": " + output );
				}
			}

			if ( decreasePolicy != "" )
			{
				// encode PPMPERF decrease policy
				process.StartInfo.FileName = "powercfg.exe";
				process.StartInfo.Arguments = "/ppmperf /encode /base " + output + " /decreasepolicy " + iDecreasePolicy;

				// Do not show a window console
				process.StartInfo.CreateNoWindow = true;

				// Start the process
				process.Start();

				// Wait for the process to exit
				process.WaitForExit();

				output = process.StandardOutput.ReadToEnd();
				output = output.Trim();
				if ( verbose )
				{
					Console.WriteLine( "Encoded value for " + schemeAndTypes[ iPowerScheme ] + ": " + output );
				}
			}

			// set the setpossiblevalue parameters
			process.StartInfo.FileName = "powercfg.exe";
			// This write always runs. If no optional switch was given, it writes back the value
			// that was just read.
			process.StartInfo.Arguments = "-setpossiblevalue SUB_PROCESSOR procperf " + iPowerScheme + " binary " + output;

			// Do not show a window console
			process.StartInfo.CreateNoWindow = true;

			// Start the process
			process.Start();

			// Wait for the process to exit
			process.WaitForExit();

			// In verbose mode the value is read again from powercfg and decoded, so the printout
			// shows what was stored rather than what was computed.
			if ( verbose )
			{
				// Get the current value of PPMPERF value
				process.StartInfo.FileName = "powercfg.exe";
				process.StartInfo.Arguments = "-getpossiblevalue SUB_PROCESSOR procperf " + iPowerScheme;

				// Do not show a window console
				process.StartInfo.CreateNoWindow = true;

				// Start the process
				process.Start();

				// Wait for the process to exit
				process.WaitForExit();

				output = process.StandardOutput.ReadToEnd();
				output = output.Substring( output.LastIndexOf( ":" ) + 1 );
				output = output.Trim();
				Console.WriteLine( "New " + schemeAndTypes[ iPowerScheme ] + " value: " + output );
				Console.WriteLine( "" );

				// set the decode parameters
				process.StartInfo.FileName = "powercfg.exe";
				// The freshly read value is passed to /ppmperf /decode, and its full untrimmed
				// output is printed as the decoded fields.
				process.StartInfo.Arguments = "/ppmperf /decode " + output;

				// Do not show a window console
				process.StartInfo.CreateNoWindow = true;

				// Start the process
				process.Start();

				// Wait for the process to exit
				process.WaitForExit();

				output = process.StandardOutput.ReadToEnd();
				Console.WriteLine( "New " + schemeAndTypes[ iPowerScheme ] + " decoded values: \n" + output );
				Console.WriteLine( "" );
				output = output.Trim();

				Console.WriteLine( "--- Decrease Policy Changes End ---" );
				Console.WriteLine( "" );
			}
		}
	}
}
