using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using ConsoleWriter;
using System.Reflection;
using Synchronizer;

namespace SyncJobRunner
{
	class Program : SyncApplicationBase
	{
		/*************************************************************************************
		_______ Constants ______________________________________________________________________
		*/
		private const string SYNCJOB_CALENDAR = "SyncJobCalendar.exe";
		private const string SYNCJOB_CONTACTS = "SyncJobContacts.exe";

		/*************************************************************************************
		_______ Arguments ______________________________________________________________________
		*/
		static int Main(string[] args)
		{
			int 			exitCode		= 0;
			bool			pSub			= false;
			string 			rPath 			= "";
			string 			pUserName		= "";
			bool			isRoaming		= false;

			ConsoleHeader(Assembly.GetExecutingAssembly(), "");

			foreach(string a in args)
			{
				GetArgument(a,"rdp",ref rPath);
				GetArgument(a,"usr",ref pUserName);
				GetBoolArgument(a, "sub", ref pSub);
			}

			rPath = rPath.Trim();

			// At least one selection mode is required. Without it, nothing is run and the tool
			// exits with code 0.
			if (pUserName.Length == 0 && !pSub)
			{
				CWriter.Write("Either -sub should be true or username should be set");
				ShowExplanation();
			}
			else
			{
				// We're gonna work some magic here, we need a path to look
				// in for SJCL files, based on the provided arguments.
				if(rPath.Length > 0)
				{
					isRoaming = true;
					// Add backslash at the end of the path to look in if missing
					rPath = rPath.Replace(@"/",@"\");
					// Guarantees a trailing backslash, because file and folder names are later
					// appended by plain string concatenation.
					if(rPath.Substring(rPath.Length-1,1) != @"\"){ rPath += @"\"; }
				}
				else 
				{
					// No roaming data path specified. Assume we are in the right place.
					rPath = ApplicationPath() + @"\Config\";
				}

				CWriter.Write("Main","Going to look in path: {0}",rPath);

				if (pSub)
				{
					int exitStatus;
					//*************** SUBFOLDERS ***************
					exitStatus = processFolder(rPath,isRoaming);
					if (exitStatus > 0)
					{
						exitCode = exitStatus;
					}

					// Loop de loop through folders
					IEnumerable<string> directoryList = Directory.Exists(rPath) ?
						Directory.EnumerateDirectories(rPath) : new string[0];
					foreach(string d in directoryList)
					{
						exitStatus = processFolder(d, isRoaming);
						if (exitStatus > 0)
						{
							exitCode = exitStatus;
						}
					}
				}
				else
				{ 
					if(File.Exists(rPath + pUserName + ".sjcl"))
					{
						int exitStatus = processFile(rPath,rPath + pUserName + ".sjcl",isRoaming);
						if (exitStatus > 0)
						{
							exitCode = exitStatus;
						}
					}
					else
					{
						CWriter.Write("Main","No sjcl file found in: {0}",rPath);
						// If there is no user file at the top level, the folder named after the
						// user is scanned instead. A missing folder is only logged by
						// processFolder.
						int exitStatus = processFolder(rPath + pUserName, isRoaming);
						if (exitStatus > 0)
						{
							exitCode = exitStatus;
						}
					}
				}
			}
			CWriter.Write("Main","Exiting with exit code: {0}.",exitCode);
			return exitCode;
		}
		/// <summary>
		/// Runs every *.sjcl file in a folder and returns the last positive exit code, or 0 if
		/// there is none.
		/// </summary>
		private static int processFolder(string path, bool isRoaming)
		{
			CWriter.Write("ProcessFolder","Going to look in subfolder {0}",path);
			int exitCode = 0;
			try
			{
				IEnumerable<string> fileList = Directory.EnumerateFiles(path, "*.sjcl");
				foreach (string f in fileList)
				{
					int exitStatus = processFile(path,f,isRoaming);
					if (exitStatus > 0)
					{
						exitCode = exitStatus;
					}
				}
			}
			catch (DirectoryNotFoundException)
			{
				CWriter.Write("ProcessFolder","Path not found: {0}",path);
			}
			CWriter.Write("ProcessFolder","Done looking here.");
			return exitCode;
		}

		/// <summary>
		/// Launches one process per line of the file, sequentially and waiting for each to finish,
		/// so jobs never overlap.
		/// </summary>
		private static int processFile(string path, string file, bool isRoaming)
		{
			CWriter.Write("Main", "Executing file {0}", file);
			FileStream		sourceFile = File.OpenRead(file);
			StreamReader	sourceReader = new StreamReader(sourceFile);

			int exitCode	= 0;

			while (!sourceReader.EndOfStream)
			{
				string commandLine = sourceReader.ReadLine();

				ProcessStartInfo pi = new ProcessStartInfo();

				// Each macro token is stripped from the line and selects the executable. If both
				// appear, the contacts one wins because it is applied second. If neither appears,
				// FileName stays empty and the line is skipped.
				commandLine = setFile(ref pi, commandLine, "{{sjca}}", SYNCJOB_CALENDAR);
				commandLine = setFile(ref pi, commandLine, "{{sjco}}", SYNCJOB_CONTACTS);
				if (pi.FileName.Length == 0) continue;

				// Append roamingdatapath if Roamingdata is used. This is for client connections
				// so they wont need to log in as a different user to write files locally.
				if (isRoaming)
				{
					// The folder of the job file is passed as -rdp, so each child works against
					// the same roaming folder its job list came from. It goes with forward slashes,
					// which the child turns back, since Mono reads a backslash in the arguments as
					// an escape.
					commandLine  = commandLine + " -rdp=" + path.Replace(@"\", "/");
				}

				pi.Arguments = commandLine;
				pi.UseShellExecute = false;
				pi.WindowStyle = ProcessWindowStyle.Hidden;
				pi.CreateNoWindow = true;
				
				CWriter.Write("Main", "Executing: {0}{1}", pi.FileName, commandLine);
				
				Process process = Process.Start(pi);
				process.WaitForExit();
				// Only a positive exit code is kept, so a negative one from a child never counts
				// as a failure. A later failing line overwrites an earlier one.
				if (process.ExitCode > 0)
				{
					exitCode = process.ExitCode;
					CWriter.Write("Main","Exit code: {0} detected.",exitCode);
				}
			}
			sourceReader.Close();
			
			return exitCode;
		}
		/// <summary>
		/// Replaces every occurrence of the macro and sets the executable to the one beside this
		/// application.
		/// </summary>
		private static string setFile(ref ProcessStartInfo psi, string line, string macro, string appExe)
		{
			if (line.IndexOf(macro) > -1)
			{
				psi.FileName = Path.Combine(ApplicationPath(), appExe);
				line = line.Replace(macro,"");
			}
			return line;
		}

		protected static void ShowExplanation()
		{
			CWriter.Write("Showing help screen");
			Console.WriteLine("Usage: syncjobrunner.exe [options]");
			Console.WriteLine("Options:");
			Console.WriteLine(" -rdp=[path]         Roaming data path.");
			Console.WriteLine(" -usr=[username]     Optional, Groupwise user name.");
			Console.WriteLine(" -sub=[true|false]   Optional, Scan all subfolders for SJCL files" +
								" (non-recursive). Default:false");
			Console.WriteLine("");
			Console.WriteLine("if a username is specified, SyncJob Runner will look" + 
								" in [path]\\[username] for SJCL files.");
			Console.WriteLine("");
			Console.WriteLine("Examples:");
			Console.WriteLine("  syncjobrunner.exe -rdp=c:\\settings -usr=jdoe" + 
								"       Will look in c:\\settings\\jdoe for SCJL files");
			Console.WriteLine("  syncjobrunner.exe -rdp=c:\\settings -sub=true" + 
								"        Will look in all subfolders of c:\\settings for SCJL files");
		}
	}
}
