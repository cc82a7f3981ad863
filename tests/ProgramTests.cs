/*
 * Runs SetProcPM's own Main with a user's switches, stubs/ first on PATH so that powercfg.exe is
 * the stand-in, and the stand-in's state in a fresh temporary file for each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace SetProcPM.Tests
{
	/// <summary>
	/// xUnit builds a new instance for each test, so every test gets its own state file through the
	/// constructor, and Dispose removes it afterwards.
	/// </summary>
	public class ProgramTests : IDisposable
	{
		static readonly String stubs = FindStubs();
		readonly String state = Path.Combine( Path.GetTempPath(), "powercfg-" + Guid.NewGuid() + ".state" );

		/// <summary>
		/// Static field initializers run before this body, so stubs is already set. Putting it
		/// ahead of the inherited PATH makes every powercfg.exe lookup in this process, by the
		/// program or by Decode, find the copy in stubs first.
		/// </summary>
		static ProgramTests()
		{
			Environment.SetEnvironmentVariable( "PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable( "PATH" ) );
		}

		public ProgramTests()
		{
			Environment.SetEnvironmentVariable( "POWERCFG_STATE", state );
		}

		public void Dispose()
		{
			// File.Delete does not throw for a missing file, which is the case when a run stored
			// nothing.
			File.Delete( state );
		}

		static String FindStubs()
		{
			DirectoryInfo folder = new DirectoryInfo( AppContext.BaseDirectory );
			// Walks up from the test output folder to the nearest ancestor that holds a stubs
			// directory. If no ancestor has one, Parent becomes null at the root and the next pass
			// throws.
			while ( !Directory.Exists( Path.Combine( folder.FullName, "stubs" ) ) )
			{
				folder = folder.Parent;
			}
			return Path.Combine( folder.FullName, "stubs" );
		}

		static String Run( params String[] args )
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut( output );
			try
			{
				// The args array is wrapped in an Object[] so that Main receives it as its single
				// String[] parameter instead of as separate arguments; the finally block restores
				// the console even if Main throws.
				Assembly.Load( "SetProcPM" ).EntryPoint.Invoke( null, new Object[] { args } );
			}
			finally
			{
				Console.SetOut( console );
			}
			return output.ToString();
		}

		// Returns the stand-in's lines "index value", or none when nothing was ever stored.
		String[] Stored()
		{
			return File.Exists( state ) ? File.ReadAllLines( state ) : new String[ 0 ];
		}

		static String Decode( String value )
		{
			// Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
			// leave both processes waiting.
			Process process = Process.Start( new ProcessStartInfo( "powercfg.exe", "/ppmperf /decode " + value ) { RedirectStandardOutput = true } );
			String output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return output;
		}

		[Fact]
		public void HelpPrintsUsageAndRunsNothing()
		{
			String output = Run( "/?", "/Scheme=bal", "/Power=dc" );

			Assert.Contains( "VERSION: 1.0.0", output );
			Assert.Contains( "SetProcPM /Scheme=scheme_name /Power=ac_battery [/Domain=on_off_state] [/Inc=cState] [/Dec=cState] [/V] [/?]", output );
			Assert.Contains( "/? = this screen (help)", output );
			Assert.Empty( Stored() );
		}

		[Fact]
		public void SetStoresTheEncodedPoliciesForOneSchemeOnly()
		{
			// Balanced DC must produce exactly one line, keyed 3, whose value decodes to domain 1,
			// increase 2 and decrease 1.
			Run( "/Scheme=bal", "/Power=dc", "/Domain=off", "/Inc=rocket", "/Dec=single" );

			String[] stored = Stored();
			String balancedDc = Assert.Single( stored );
			Assert.StartsWith( "3 ", balancedDc );
			Assert.Equal( "domainaccountingpolicy: 1\nincreasepolicy: 2\ndecreasepolicy: 1\n", Decode( balancedDc.Substring( 2 ) ) );

			// A second scheme and power adds a line keyed 4 and leaves the first line untouched.
			// Omitted Domain and Dec decode as 0.
			Run( "/Scheme=high", "/Power=ac", "/Inc=single" );

			stored = Stored();
			Assert.Equal( 2, stored.Length );
			Assert.Contains( balancedDc, stored );
			String highAc = Assert.Single( stored, line => line.StartsWith( "4 " ) );
			Assert.Equal( "domainaccountingpolicy: 0\nincreasepolicy: 1\ndecreasepolicy: 0\n", Decode( highAc.Substring( 2 ) ) );
		}

		[Fact]
		public void VerbosePrintsEachStepAndTheDecodedResult()
		{
			String output = Run( "/Scheme=bal", "/Power=dc", "/Domain=off", "/Inc=rocket", "/Dec=single", "/V" );

			String[] lines = output.Split( '\n' );
			// The state file starts empty, so the current value reads 0. This run passes three
			// policy switches and expects three encode lines.
			Assert.Equal( "Current Balanced DC value: 0", lines[ 0 ] );
			Assert.Equal( 3, Array.FindAll( lines, line => line.StartsWith( "Encoded value for Balanced DC: " ) ).Length );
			Assert.Contains( "New Balanced DC value: " + Assert.Single( Stored() ).Substring( 2 ) + "\n", output );
			Assert.Contains( "New Balanced DC decoded values: \ndomainaccountingpolicy: 1\nincreasepolicy: 2\ndecreasepolicy: 1\n", output );
		}

		[Theory]
		[InlineData( "Please specify a valid power value: AC or DC.", "/Scheme=bal", "/Power=battery" )]
		[InlineData( "A valid power scheme must be specified: high, bal or saver.", "/Power=dc" )]
		public void MistakesPrintTheirMessageAndRunNothing( String message, params String[] args )
		{
			// Any output beyond the message and its newline, or any stored state, fails the case.
			Assert.Equal( message + "\n", Run( args ) );
			Assert.Empty( Stored() );
		}
	}
}
