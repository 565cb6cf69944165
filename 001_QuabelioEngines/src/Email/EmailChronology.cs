/*
 * Collects the produced emails whose first output file still exists, sorts them by sent time and
 * hands them as one unnamed section to the bundle builder, which prepares and then assembles a
 * single file in the given folder. The prepared bundle is disposed whether or not assembly
 * succeeds.
 */
namespace Quabelio.Engines.Email
{
    using Quabelio.Domain;
    using Quabelio.Engines.Bundle;
    using System.Threading;

    /// <summary>
    /// Writes out one file of the emails in the order they were sent, however they had to be
    /// divided in the folders they were taken from.
    /// </summary>
    public static class EmailChronology
    {
        public const string Title = "Emails in date order";

        public static async Task<Bundle.BundleResult> WriteAsync(
            IEnumerable<EmailItemOutcome> emails,
            string folder,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(emails);

            // Emails with no sent time sort after all dated ones, which stay in time order. Each
            // item is labelled by subject, or "(no subject)", plus " — sender" when one is given.
            // Its date is taken from the offset's own clock date, not converted to local time.
            List<BundleItem> items = emails
                .Where(email => email.Disposition == InputDisposition.Produced
                    && email.OutputPaths.Count > 0
                    && File.Exists(email.OutputPaths[0]))
                .OrderBy(email => email.Sent is null ? 1 : 0)
                .ThenBy(email => email.Sent)
                .Select(email => new BundleItem(
                    email.OutputPaths[0],
                    (email.Subject.Trim().Length > 0 ? email.Subject.Trim() : "(no subject)")
                        + (email.From.Trim().Length > 0 ? " — " + email.From.Trim() : string.Empty),
                    email.Sent is { } when ? BundleNaming.Format(DateOnly.FromDateTime(when.DateTime)) : string.Empty))
                .ToList();

            BundleOptions options = new()
            {
                Title = Title,
                Cover = false,
                SectionDividers = false,
                PageLabels = true,
            };

            BundleBuilder builder = new(null);
            PreparedBundle prepared = await builder.PrepareAsync(
                new BundlePlan([new BundleSection(string.Empty, items)]), options, cancellationToken: cancellationToken).ConfigureAwait(false);
            try
            {
                // An empty dictionary passes no per-item decisions to the assembly.
                return builder.Assemble(prepared, new Dictionary<int, ItemDecision>(), options, folder, Title);
            }
            finally
            {
                prepared.Dispose();
            }
        }
    }
}
