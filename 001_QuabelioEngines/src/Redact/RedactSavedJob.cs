using System.Text.Json;
using Quabelio.Engines.Workspace;

namespace Quabelio.Engines.Redact;

/// <summary>The marked-up documents and the settings of one redaction, kept so it opens where it stopped: several documents, each with its boxes and where its marked copy is being kept, plus the settings, the folder the new documents go to, and how far the save has come.</summary>
public sealed record RedactSavedJob
{
	/// <summary>The documents, each in what was marked up in them.</summary>
	public IReadOnlyList<RedactSavedDocument> Documents { get; init; } = [];

	/// <summary>The settings.</summary>
	public RedactSettings Settings { get; init; } = new RedactSettings("Redacted", false, true);

	/// <summary>The folder the redacted documents go to.</summary>
	public string OutputFolder { get; init; } = string.Empty;

	/// <summary>How many of the documents already lie in its marked copy, and so are not written again.</summary>
	public int Current { get; init; }

	/// <summary>Writes the state as it would be set down.</summary>
	/// <returns>It.</returns>
	public JsonElement ToState() => Job.ToState(this);

	/// <summary>Reads one back; the shape it had before it could take several documents is read too, as just that one document with the boxes drawn in it.</summary>
	/// <param name="state">The state.</param>
	/// <returns>The state, or <see langword="null"/> when it is not one.</returns>
	public static RedactSavedJob? Read(JsonElement state)
	{
		// A state that is not a JSON object, such as null or an array, is not a saved job and
		// reads as nothing.
		if (state.ValueKind != JsonValueKind.Object)
		{
			return null;
		}

		// Only the newer shape has a Documents property, so its presence alone decides which shape
		// is read; its value is not checked here.
		if (state.TryGetProperty("Documents", out _))
		{
			return JsonSerializer.Deserialize<RedactSavedJob>(state, LocalStore.Json);
		}

		// Anything else is taken as the older single-document shape.
		EarlierRedactState? earlier = JsonSerializer.Deserialize<EarlierRedactState>(state, LocalStore.Json);
		if (earlier is null)
		{
			return null;
		}

		// Output folder and progress were never kept in the older shape, so they start empty and
		// at zero.
		return new RedactSavedJob
		{
			Documents = string.IsNullOrEmpty(earlier.Source) ? [] : [new RedactSavedDocument(earlier.Source, string.Empty, earlier.Drawn ?? [])],
			Settings = earlier.Settings ?? new RedactSettings("Redacted", false, true),
		};
	}
}

/// <summary>Just the one document of what it used to be.</summary>
internal sealed record EarlierRedactState(string Source, IReadOnlyList<RedactBox>? Drawn, RedactSettings? Settings);
