/*
 * Command-line handler that reads, replaces or clears this node's replication state, which is kept
 * in a separate node-state file beside the server config. The constructor registers option
 * callbacks that fill the fields before Run executes. Run first requires the config file, then
 * takes one of three paths: `--reset` deletes the node-state file, no arguments prints the current
 * state, and otherwise the options are validated and written as a new ClusterNodeState. That state
 * is encrypted with a MasterKeyEncryption built from the config's master key. Any exception is
 * printed and gives exit code 1.
 */
using System;
using System.IO;
using System.Text;
using Seq.Cluster;
using Seq.Server.Cli.Features;
using Seq.Server.Cli.Platform;
using Seq.Server.Cli.Shared;
using Seq.Server.Config;
using Seq.Server.Config.Settings;
using Seq.Server.Features.Encryption;

namespace Seq.Server.Cli
{
	[Command("replica", "Configure replication settings; run with no arguments to describe the current state of this node", IsHidden = true)]
	class ReplicaCommand : Command
	{
		const string CommandName = "replica";

		/// <summary>
		/// Supplies both the config file path and the node-state file path, resolved from the
		/// instance name feature.
		/// </summary>
		readonly StoragePathFeature _storagePath;

		/// <summary>
		/// Each stays null unless its option was given on the command line, and Run uses null to
		/// mean "not specified".
		/// </summary>
		string _listenUri, _leaderUri, _authenticationKey, _failOver;
		bool _authenticationKeyStdin, _reset;

		public ReplicaCommand()
		{
			var instanceName = Enable<InstanceNameFeature>();
			_storagePath = Enable<StoragePathFeature>(new StoragePathFeature(instanceName));

			Options.Add("listen=", "The URI at which this node will listen for cluster communication; required for leader nodes and recommended for followers that may become the leader through fail-over", v => _listenUri = ArgumentString.Normalize(v));
			Options.Add("follow=", "Follow the leader at the specified URI", v => _leaderUri = ArgumentString.Normalize(v));
			Options.Add("k|authentication-key=", "The authentication key to use when connecting to the leader node", v => _authenticationKey = ArgumentString.Normalize(v));
			Options.Add("authentication-key-stdin", "Read the authentication key to use when connecting to the leader node from `STDIN`", _ => _authenticationKeyStdin = true);
			Options.Add("fail-over=", "Specify the conditions under which the node will fail over from follower to leader state. Allowed valuesare `manual` and `on-ingestion`. The default is `on-ingestion`.", v => _failOver = ArgumentString.Normalize(v));

			Options.Add("reset", "Reset the current node to standalone state", _ => _reset = true);
		}

		protected override int Run(TextWriter cout)
		{
			if (cout == null) throw new ArgumentNullException(nameof(cout));

			try
			{
				if (!File.Exists(_storagePath.ConfigFilePath))
				{
					cout.WriteLine("The `Seq.json` config file has not yet been created. Run the server, or use `seq config --create` to set this up before working with the `replica` command.");
					return 1;
				}

				// `--fail-over` is not counted here, so `replica --fail-over manual` on its own
				// only prints the current state.
				var isConfiguring = _listenUri != null || _leaderUri != null || _authenticationKey != null || _authenticationKeyStdin;
				// Reset is handled before the config is read, so it needs only the config file to
				// exist and never touches the master key.
				if (_reset)
				{
					if (isConfiguring)
					{
						cout.WriteLine("The `--reset` flag cannot be specified with any other arguments.");
						return 1;
					}

					ResetCluster(_storagePath.NodeStateFilePath, cout);
					return 0;
				}

				var config = SeqConfig.Read(_storagePath.ConfigFilePath);
				var encryption = new MasterKeyEncryption(config.Storage.MasterKeyBytes);

				if (!isConfiguring)
				{
					DescribeCluster(_storagePath.NodeStateFilePath, encryption, cout);
					return 0;
				}

				// Without `--follow` the node is written as a leader. Without `--listen` it has no
				// address for cluster traffic, so at least one of the two is required.
				if (_leaderUri == null && _listenUri == null)
				{
					cout.WriteLine("At least one of `--listen` or `--follow` must be specified.");
					return 1;
				}

				if (_leaderUri != null)
				{
					// Followers need exactly one key source. For a listen-only leader, a key is
					// optional. If both `-k` and `--authentication-key-stdin` are given, `-k` wins
					// below and STDIN is never read.
					if ((!_authenticationKeyStdin && _authenticationKey == null) ||
						(_authenticationKeyStdin && _authenticationKey != null))
					{
						cout.WriteLine("When following, exactly one of `-k` or `--authentication-key-stdin` must be specified.");
						return 1;
					}
				}

				// STDIN is read only when the flag is set and `-k` is absent. Otherwise the key
				// may be null, which is valid for a leader.
				var authenticationKey = _authenticationKey ?? (_authenticationKeyStdin ? ReadSensitiveString() : null);
				var failOverTrigger = FailOverTrigger.OnIngestion;
				// Hyphens are stripped and case is ignored, so "on-ingestion" becomes
				// "oningestion" and parses as OnIngestion. Omitting the option keeps the
				// OnIngestion default.
				if (_failOver != null && !Enum.TryParse(_failOver.Replace("-", ""), true, out failOverTrigger))
				{
					cout.WriteLine("Invalid fail-over trigger specified; allowed values are `manual` and `on-ingestion`.");
					return 1;
				}

				ConfigureCluster(_storagePath.NodeStateFilePath, encryption, _leaderUri, _listenUri, authenticationKey, failOverTrigger);
				return 0;
			}
			catch (Exception ex)
			{
				cout.WriteLine("Could not configure cluster settings");
				cout.WriteLine(ex);
				return 1;
			}
		}

		/// <summary>
		/// Reads keys without echoing them until Enter is pressed. Backspace removes the last
		/// character and does nothing on an empty buffer. Keys pressed with Alt or Control are
		/// dropped, and pressing Enter immediately returns an empty string.
		/// </summary>
		static string ReadSensitiveString()
		{
			var result = Console.ReadKey(true);

			var r = new StringBuilder();

			while (result.Key != ConsoleKey.Enter)
			{
				if (result.Key == ConsoleKey.Backspace)
				{
					if (r.Length > 0)
					{
						r.Remove(r.Length - 1, 1);
					}
				}
				else if ((result.Modifiers & (ConsoleModifiers.Alt | ConsoleModifiers.Control)) == 0)
				{
					r.Append(result.KeyChar);
				}

				result = Console.ReadKey(true);
			}

			return r.ToString();
		}

		/// <summary>
		/// Overwrites the whole node state rather than merging it with the existing file. The
		/// node's role comes only from leaderUri: null makes it the leader.
		/// </summary>
		static void ConfigureCluster(string clusterStateFilePath, IPortableEncryption encryption, string leaderUri, string listenUri, string authenticationKey, FailOverTrigger failOverTrigger)
		{
			if (clusterStateFilePath == null) throw new ArgumentNullException(nameof(clusterStateFilePath));
			if (encryption == null) throw new ArgumentNullException(nameof(encryption));

			var state = new ClusterNodeState
			{
				LeaderUri = leaderUri,
				ListenUri = listenUri,
				AuthenticationKey = authenticationKey,
				IsLeader = leaderUri == null,
				FailOverTrigger = failOverTrigger
			};

			ClusterNodeState.Write(clusterStateFilePath, state, encryption);
		}

		/// <summary>
		/// A missing file is not an error. After deletion, DescribeCluster reports the node as
		/// Standalone.
		/// </summary>
		static void ResetCluster(string clusterStateFilePath, TextWriter cout)
		{
			if (clusterStateFilePath == null) throw new ArgumentNullException(nameof(clusterStateFilePath));
			if (cout == null) throw new ArgumentNullException(nameof(cout));

			if (File.Exists(clusterStateFilePath))
			{
				File.Delete(clusterStateFilePath);
			}
		}

		/// <summary>
		/// A missing node-state file means Standalone. The authentication key is never printed,
		/// only whether one is set.
		/// </summary>
		static void DescribeCluster(string clusterStateFilePath, IPortableEncryption encryption, TextWriter cout)
		{
			if (clusterStateFilePath == null) throw new ArgumentNullException(nameof(clusterStateFilePath));
			if (encryption == null) throw new ArgumentNullException(nameof(encryption));
			if (cout == null) throw new ArgumentNullException(nameof(cout));

			if (!File.Exists(clusterStateFilePath))
			{
				cout.WriteLine("State: Standalone");
				return;
			}

			var state = ClusterNodeState.Read(clusterStateFilePath, encryption);

			cout.WriteLine("State: " + (state.IsLeader ? "Leader" : "Follower"));
			cout.WriteLine("ListenUri: " + state.ListenUri);
			cout.WriteLine("LeaderUri: " + state.LeaderUri);
			cout.WriteLine("AuthenticationKey: " + (state.AuthenticationKey == null ? "null" : "***"));
			cout.WriteLine("FailOverTrigger: " + state.FailOverTrigger);
		}
	}
}
