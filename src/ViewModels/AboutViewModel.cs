/*
 * Builds the About screen's data: it checks and normalizes the website address, reads the version
 * and release date from assembly metadata, and reads OS, architecture and runtime from the running
 * process. Opening a link and copying support details share one busy flag and one Feedback object.
 * While an action is in progress, a second call returns without doing anything. Listed platform
 * errors become a user-facing message with a manual fallback, and IsBusy is cleared on every exit
 * path.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;

namespace Selvedor.ViewModels;

/// <summary>
/// Owns the user-visible About information and the platform actions it offers. Runtime
/// diagnostics are read from the loaded process; release data is read from assembly metadata
/// and the website is supplied by the shell.
/// </summary>
public sealed class AboutViewModel : ViewModelBase
{
	private bool _isPro;
	private bool _isBusy;

	public AboutViewModel(bool isPro, Uri websiteUri)
	{
		ArgumentNullException.ThrowIfNull(websiteUri);
		if (!websiteUri.IsAbsoluteUri ||
		    websiteUri.Scheme is not ("https" or "http") ||
		    websiteUri.UserInfo.Length > 0)
		{
			throw new ArgumentException(
				"The product website must be an absolute HTTP(S) URL without credentials.",
				nameof(websiteUri));
		}

		// Resolving "/" against the given address keeps only its scheme, host and port, so an
		// address with path /docs?x=1 becomes the site root. The privacy link is later built from
		// that root.
		WebsiteUri = new Uri(websiteUri, "/");
		_isPro = isPro;
		var assembly = typeof(App).Assembly;
		// An informational version such as "1.2.3+abc" becomes "1.2.3". The assembly version, cut
		// to three parts, is used only when the attribute is absent.
		Version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
			?.InformationalVersion
			.Split('+', 2)[0] ?? assembly.GetName().Version?.ToString(3) ?? "Not available";
		ReleaseDate = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
			.FirstOrDefault(attribute => attribute.Key == "SelvedorReleaseDate")?.Value ??
			"Not specified";
	}

	public string Version { get; }
	public string ReleaseDate { get; }
	public string OperatingSystem => RuntimeInformation.OSDescription;
	public string Architecture => RuntimeInformation.ProcessArchitecture.ToString();
	public string Runtime => RuntimeInformation.FrameworkDescription;
	public Uri WebsiteUri { get; }
	public OperationFeedback Feedback { get; } = new(_ => { }, _ => { });

	public bool IsPro
	{
		get => _isPro;
		set
		{
			// SetProperty returns false when the value is unchanged, which skips the notifications
			// for the two derived strings.
			if (!SetProperty(ref _isPro, value)) return;
			OnPropertyChanged(nameof(Edition));
			OnPropertyChanged(nameof(SupportInformation));
		}
	}

	public string Edition => IsPro ? "Selvedor Pro" : "Selvedor Free";

	/// <summary>
	/// Rebuilt on every read, so it always reflects the current edition.
	/// </summary>
	public string SupportInformation => string.Join(Environment.NewLine,
	[
		"Selvedor",
		$"Version: {Version}",
		$"Release date: {ReleaseDate}",
		$"Edition: {Edition}",
		$"Operating system: {OperatingSystem}",
		$"Architecture: {Architecture}",
		$"Runtime: {Runtime}"
	]);

	public bool IsBusy
	{
		get => _isBusy;
		private set => SetProperty(ref _isBusy, value);
	}

	public Uri GetLinkUri(AboutLink link) => link switch
	{
		AboutLink.Website => WebsiteUri,
		AboutLink.Releases => new Uri("https://releases.example/selvedor/releases"),
		AboutLink.Support => new Uri("mailto:support@selvedor.example"),
		AboutLink.Privacy => new Uri(WebsiteUri, "/legal/privacy"),
		_ => throw new ArgumentOutOfRangeException(nameof(link))
	};

	public async Task OpenLinkAsync(AboutLink link, ILauncher launcher)
	{
		ArgumentNullException.ThrowIfNull(launcher);
		// Resolving the link before the busy check means an undefined AboutLink value throws even
		// while another action is running.
		var uri = GetLinkUri(link);
		if (IsBusy) return;

		IsBusy = true;
		// The old error is cleared first so it is not shown next to the new status.
		Feedback.Error = "";
		Feedback.Status = "Opening link...";
		try
		{
			if (await launcher.LaunchUriAsync(uri))
				Feedback.Status = "Opened in your browser or email app.";
			else
			{
				Feedback.Status = "";
				Feedback.Error = $"Could not open the link. Open {uri} manually.";
			}
		}
		catch (Exception exception) when (IsPlatformActionError(exception))
		{
			Feedback.Status = "";
			Feedback.Error = $"Could not open the link: {exception.Message} Open {uri} manually.";
		}
		finally
		{
			IsBusy = false;
		}
	}

	public async Task CopyDetailsAsync(Func<string, Task> clipboardWriter)
	{
		ArgumentNullException.ThrowIfNull(clipboardWriter);
		if (IsBusy) return;

		IsBusy = true;
		Feedback.Error = "";
		Feedback.Status = "Copying app info...";
		try
		{
			await clipboardWriter(SupportInformation);
			Feedback.Status = "App info copied. Review it before sharing.";
		}
		catch (Exception exception) when (IsPlatformActionError(exception))
		{
			Feedback.Status = "";
			Feedback.Error = "Could not copy app info: " + exception.Message +
				" You can select and copy the app information below manually.";
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// ExternalException also covers COMException, which native clipboard and launcher calls can
	/// raise.
	/// </summary>
	private static bool IsPlatformActionError(Exception exception) => exception is
		InvalidOperationException or IOException or UnauthorizedAccessException or
		NotSupportedException or ExternalException;
}
