/*
 * Builds the fixed catalogue of bundle templates the program ships with, as static data created
 * once when the class is first used. The country constants label each template's group, and they
 * make up the Countries list with General ahead of the eight countries. Named constants give most
 * templates their Name. Every entry in All comes from the private helper T, which copies its
 * positional arguments onto a new BundleTemplate, passes the options through
 * BundleTemplate.Portable and takes any trailing strings as the section list. Both lists are
 * exposed only through getter-only read-only properties, and nothing in the class changes them
 * after initialisation.
 */
namespace Quabelio.Engines.Bundle;

/// <summary>The templates that ship with Quabelio, from one standard bundle through the court-prescribed forms. The
/// registry of every built-in template.</summary>
public static class BuiltinTemplates
{
	/// <summary>
	/// Country value of the two templates that suit any court, Standard bundle and Book of
	/// authorities, both with empty region, court and source fields. Standard bundle passes a bare
	/// new BundleOptions and no sections, so it carries only the option defaults and an empty
	/// Sections array. Book of authorities turns on tab and section dividers, numbers from
	/// everything and indexes by tab and page range under its own heading and document label. It
	/// adds an IN FORCE AT custom column keyed inforce and three sections. General is also the
	/// first item of Countries.
	/// </summary>
	public const string General = "General";
	/// <summary>
	/// Country value of fourteen templates, with Region set to Federal, New South Wales, Victoria,
	/// Queensland or Western Australia, or left empty for the affidavit annexures. The two Federal
	/// Court eBook entries share numbering from everything, page labels, numbered bookmark titles
	/// and a tab, date and page-range index. Format 2 builds one PDF with a linked index and kept
	/// document bookmarks, while Format 1 saves documents and index separately and links them
	/// through LinkSeparateFiles. Of the fourteen, only the Queensland eTrial entry turns off page
	/// numbers; it saves one file per document ID with an IndexFiles.Excel index in the
	/// QueenslandETrial style.
	/// </summary>
	public const string Australia = "Australia";
	/// <summary>
	/// Country value of fifteen templates whose Region splits them into England and Wales, UK
	/// Supreme Court, Scotland and Northern Ireland. Like the other country constants it holds
	/// display text, space included. Countries and each of these templates' Country both use this
	/// one constant, so renaming its value changes both together and they cannot drift apart.
	/// </summary>
	public const string UnitedKingdom = "United Kingdom";
	/// <summary>
	/// Country value of five templates, all with an empty region and a court name of their own. All
	/// five set MakeSearchable. The three Court of Appeal books also turn the cover off, number
	/// from everything at the bottom centre and open at actual size, while the Commercial List and
	/// Supreme Court entries leave those options at their defaults.
	/// </summary>
	public const string Ireland = "Ireland";
	/// <summary>
	/// Country value of ten templates in the Federal, Ontario, British Columbia and Alberta
	/// regions. All ten set Paper to Letter and MakeSearchable, and each caps its volumes, either
	/// by megabytes or by pages. Four of them also set LinkOtherVolumes to false, so that, as their
	/// descriptions say, a volume's index links only to documents in that volume.
	/// </summary>
	public const string Canada = "Canada";
	/// <summary>
	/// Country value of eight templates whose Region is Federal, a circuit or a state. All eight
	/// generate Letter paper. Three of them, the Fourth, Ninth and Federal Circuit entries, set
	/// NumberSize to 14, and only the Fifth Circuit entry turns page numbering off.
	/// </summary>
	public const string UnitedStates = "United States";
	/// <summary>
	/// Country value of three templates with an empty region. All three save documents and index as
	/// separate linked files, write an IndexFiles.Word copy of the index, turn section dividers off
	/// and make pages searchable. They differ in how the separate files are named: by first page
	/// number for the common bundle and the case on appeal, and by document ID for the authorities.
	/// </summary>
	public const string NewZealand = "New Zealand";
	/// <summary>
	/// Country value of five templates with an empty region. All five stamp numbers at the top
	/// right and number from everything. The two bundles of documents add RestartEachVolume, so
	/// each volume begins again. The two appellate entries pass no sections, because their
	/// descriptions have each volume built as a bundle of its own.
	/// </summary>
	public const string Singapore = "Singapore";
	/// <summary>
	/// Country value of the last two templates in All, and the last item of Countries. Both cap
	/// volumes at 10000 pages and 1000 megabytes and set MakeSearchable. Only the commercial
	/// e-bundle sets the top-right position and saves the index separately.
	/// </summary>
	public const string HongKong = "Hong Kong";

	private const IndexColumns TabPage = IndexColumns.Tab | IndexColumns.Page;
	private const IndexColumns DatePage = IndexColumns.Date | IndexColumns.Page;

	/// <summary>
	/// Name of the Federal Court appeal book entry. It numbers from everything, titles bookmarks
	/// with the numbered tab and description, and makes scanned pages searchable. It passes no
	/// section names, so its Sections array is empty. SectionDividers and IndexColumns are left at
	/// their BundleOptions defaults.
	/// </summary>
	public const string FullCourtAppealBook = "Full Court of the Federal Court — appeal book (APP 2)";
	/// <summary>
	/// Name of the High Court core appeal book. Numbers are red at the top centre.
	/// NumberFrom.Everything with FirstNumber 2 is what gives the description's start at 2 on the
	/// title page, leaving 1 for the cover sheet it says the lodgment system adds. Volumes are
	/// capped at both 500 pages and 50 megabytes, and the index shows date and page. The three
	/// sections run primary court, court below, High Court, with no section dividers.
	/// </summary>
	public const string HighCourtCoreAppealBook = "High Court of Australia — core appeal book";
	/// <summary>
	/// Name of the High Court book of further materials. Its options are the same as the core
	/// appeal book's: red top-centre numbers from 2, a date and page index, and 500-page and
	/// 50-megabyte volumes; unlike the core book it passes no sections. Its description promises
	/// numbering like the core appeal book's, so a change to either entry's numbering options has
	/// to be made in both to keep that promise.
	/// </summary>
	public const string HighCourtFurtherMaterials = "High Court of Australia — book of further materials";
	/// <summary>
	/// Name of the High Court joint book of authorities. It labels its section dividers PART over
	/// five sections and numbers in red at the top centre from everything. The index, headed INDEX,
	/// shows tab (headed NO.) and page, and adds VERSION / CITATION and REFERENCE columns keyed
	/// citation and reference. SaveSeparately flags only Documents, not the index, and volumes are
	/// capped by size alone, at 50 megabytes, with no page cap.
	/// </summary>
	public const string HighCourtAuthorities = "High Court of Australia — joint book of authorities";
	/// <summary>
	/// Name of the NSW Court of Appeal Red or Black Book entry. The title is Red Book, and the
	/// description has the user retitle it for the Black Book, so one entry serves both parts. It
	/// sets letters down the right margin, no section dividers, searchable output and volumes of at
	/// most 250 pages, with no megabyte cap, no sections and no NumberFrom.
	/// </summary>
	public const string NswRedBook = "NSW Court of Appeal — Red or Black Book";
	/// <summary>
	/// Name of the NSW Blue Book of exhibits. Its options match the Red Book entry: right-margin
	/// letters, no section dividers, 250-page volumes and searchable pages. It differs only in its
	/// title and in two custom columns keyed exhibit and marked, which its description has the user
	/// fill in on the Index tab.
	/// </summary>
	public const string NswBlueBook = "NSW Court of Appeal — Blue Book (exhibits)";
	/// <summary>
	/// Name of the Queensland civil record book. RomanFrontPages gives the index pages small Roman
	/// numerals, shown in the description as i, ii, iii, while the documents take numbers at the
	/// bottom centre. Volumes are capped at 250 pages and output is searchable. It has no sections
	/// and no section dividers, so the book is one run of documents.
	/// </summary>
	public const string QldRecordBook = "Queensland Court of Appeal — record book (civil)";
	/// <summary>
	/// Name of the Western Australia appeal book part. Letters go down the left margin, with
	/// MarginLetterSpacing 50 matching the description's every 50 mm. Volumes are capped at 500
	/// pages and at 200 megabytes, and output is searchable. Like the Red Book entry, it is one
	/// reusable part that the user retitles for the White, Blue or Green part.
	/// </summary>
	public const string WaAppealBook = "WA Court of Appeal — appeal book (one part)";
	/// <summary>
	/// Name of the England and Wales electronic hearing bundle. It numbers from everything, titles
	/// bookmarks with title and page, opens at actual size and makes scanned pages searchable. It
	/// passes no sections, so Sections is empty, and SectionDividers keeps its default. The trial
	/// bundle entry uses exactly these options, so the two differ only in title and preset
	/// sections.
	/// </summary>
	public const string EnglandEBundle = "England and Wales — electronic hearing bundle";
	/// <summary>
	/// Name of the trial bundle. Its options are identical to the electronic hearing bundle's:
	/// numbering from everything, title-and-page bookmarks, actual-size opening and searchable
	/// pages. It adds ten preset sections, from the claim form and statements of case to other
	/// necessary documents, in the order its description cites, which the user prunes before
	/// building.
	/// </summary>
	public const string EnglandTrialBundle = "England and Wales — trial bundle (CPR PD 32)";
	/// <summary>
	/// Name of the Court of Appeal core bundle. It turns section dividers off, numbers from
	/// everything, indexes by tab and page and makes pages searchable. No Position is set, so where
	/// numbers are stamped comes from the BundleOptions default rather than from this entry. It
	/// passes no sections, leaving the document order to the user.
	/// </summary>
	public const string EnglandCoreBundle = "Court of Appeal (Civil Division) — core bundle";
	/// <summary>
	/// Name of the Court of Appeal supplementary bundle. It differs from the core bundle entry only
	/// in its title and in indexing by date and page instead of tab and page, which fits the date
	/// order its description asks for. No page cap is set: its description leaves the 350-page
	/// limit to the total that the check before building shows.
	/// </summary>
	public const string EnglandSupplementaryBundle = "Court of Appeal (Civil Division) — supplementary bundle";
	/// <summary>
	/// Name of the Court of Appeal bundle of authorities. TabDividers is on and SectionDividers
	/// off, which fits the description's divider for each authority and no section pages. The index
	/// gives tab and page, numbers run from everything and pages are searchable. It passes no
	/// sections.
	/// </summary>
	public const string EnglandAuthorities = "Court of Appeal (Civil Division) — authorities";
	/// <summary>
	/// Name of the family financial remedy bundle. The cover is off, so the index is at the front
	/// as the description asks. It numbers from everything, titles bookmarks with title and page,
	/// opens at actual size and is searchable, over four sections. The preliminary documents its
	/// description mentions are not a section here, because that description has them numbered
	/// separately and built as a bundle of their own.
	/// </summary>
	public const string FamilyFinancialRemedy = "Family Court — financial remedy bundle (PD 27A)";
	/// <summary>
	/// Name of the family bundle for children and other cases. NumberStyle.BySection numbers within
	/// each section, shown in the description as A1, A2 … B1, restarting in each lettered section.
	/// Preliminary documents is passed first, in line with the description's rule that it is always
	/// section A. Unlike the financial remedy entry it does not set NumberFrom, and its description
	/// says the index is not numbered. The cover is off, bookmarks carry title and page, and it
	/// opens at actual size.
	/// </summary>
	public const string FamilyChildren = "Family Court — children and other cases (PD 27A)";
	/// <summary>
	/// Name of the employment tribunal hearing file. With the cover and section dividers off and
	/// numbering from everything, the index is the first generated page, which its description
	/// makes page 1. Output is searchable. No bookmark option is set, and the description has the
	/// user delete the per-document bookmarks that are not needed.
	/// </summary>
	public const string EmploymentTribunal = "Employment Tribunal — electronic hearing file";
	/// <summary>
	/// Name of the UK Supreme Court main hearing bundle. Besides the title, it sets only numbering
	/// from everything and searchable output. It passes three sections in the order key documents,
	/// other documents, authorities. Position and bookmark titles take the BundleOptions defaults.
	/// </summary>
	public const string UkscMainBundle = "UK Supreme Court — main hearing bundle";
	/// <summary>
	/// Name of the UK Supreme Court key documents bundle. TabSheets is set for the tab sheets of
	/// the paper copies, and output is searchable, but NumberFrom is not set. Its numbers must line
	/// up with the main hearing bundle, which this entry has no way to know, so its description has
	/// the user set the first number by hand.
	/// </summary>
	public const string UkscKeyDocuments = "UK Supreme Court — key documents bundle";
	/// <summary>
	/// Name of the Court of Session appendix. NumberPrefix A with a space as separator puts a
	/// letter before each page number, so the stamped numbers stand apart from the documents' own,
	/// as its description explains. NumberFrom is not set. Section dividers are off and pages are
	/// searchable.
	/// </summary>
	public const string ScotlandAppendix = "Court of Session, Inner House — appendix";
	/// <summary>
	/// Name of the Court of Session productions. The index is relabelled INVENTORY OF PRODUCTIONS
	/// with its tab column headed NO. and shows tab and date. SaveSeparately Index also writes it
	/// as a file of its own. The tab carries each production's number, such as 6/1 in the
	/// description, entered by the user. Cover and section dividers are off and no numbering option
	/// is set.
	/// </summary>
	public const string ScotlandProductions = "Court of Session, Outer House — productions";
	/// <summary>
	/// Name of the Northern Ireland e-bundle. Besides the title, it sets only numbering from
	/// everything and searchable output. Position is not set and no sections are passed.
	/// </summary>
	public const string NiEBundle = "Northern Ireland — e-bundle (PD 2/2022)";
	/// <summary>
	/// Name of the Northern Ireland civil appeal book. TabDividers adds a divider before each
	/// document, and the index shows tab, date and page range. Numbers run from everything and
	/// pages are searchable. Its seven sections run from the notices of appeal to other relevant
	/// documents, in the order its description cites.
	/// </summary>
	public const string NiAppealBook = "NI Court of Appeal — civil appeal book";
	/// <summary>
	/// Name of the first commercial hub trial bundle, titled Trial Bundle 1. Its description has
	/// the later bundles built as separate bundles, each with its own title and numbered from 1. It
	/// numbers from everything, is searchable, and lists seven sections from pleadings to the
	/// agreed chronology.
	/// </summary>
	public const string NiCommercialBundle = "NI Commercial Hub — trial bundle 1";
	/// <summary>
	/// Name of the Irish Court of Appeal core book. With the cover off, numbering from everything
	/// starts on the index, as the description says, and numbers sit at the bottom centre. It also
	/// opens at actual size and is searchable. It has six preset sections without dividers, from
	/// the High Court order to the respondent's submissions.
	/// </summary>
	public const string IrelandCoreBook = "Irish Court of Appeal — core book";
	/// <summary>
	/// Name of the Irish book of evidence. It shares the core book's cover, position, numbering,
	/// opening and searchable settings. It leaves SectionDividers at its default and adds a
	/// DEPONENT / PARTY column keyed deponent. It has five sections, from affidavits to expert
	/// reports.
	/// </summary>
	public const string IrelandEvidenceBook = "Irish Court of Appeal — book of evidence";
	/// <summary>
	/// Name of the Irish book of authorities. On top of the core book's cover-off, bottom-centre,
	/// numbering-from-everything, actual-size and searchable settings, it adds TabDividers and a
	/// tab and page index. It has seven sections in the order its description cites. Its
	/// description notes that the rules do not fix how authorities are numbered, and no tab option
	/// is set here.
	/// </summary>
	public const string IrelandAuthorities = "Irish Court of Appeal — book of authorities";
	/// <summary>
	/// Name of the Irish Commercial List trial books. The six books are sections, each behind a
	/// divider that SectionDividerLabel labels BOOK, and pages are searchable; numbering options
	/// are left at their defaults. Where each book must be its own booklet, the description has the
	/// user build each one as a separate bundle instead of using these sections.
	/// </summary>
	public const string IrelandCommercialBooks = "Irish Commercial List — trial books";
	/// <summary>
	/// Name of the Irish Supreme Court case management booklet. Besides the title, it only turns
	/// section dividers off and makes pages searchable. It passes eleven sections in the order its
	/// description cites, from the order appealed to a joint document.
	/// </summary>
	public const string IrelandSupremeCourt = "Irish Supreme Court — case management booklet";
	/// <summary>
	/// Name of the Supreme Court of Canada record. Section dividers are labelled PART across four
	/// sections, and the cover uses the Traditional style. Front pages take Roman numerals, and
	/// numbers go at the top centre on Letter paper. RestartEachVolume begins each volume at page
	/// 1, and LinkOtherVolumes false keeps each index linking only to its own volume. Volumes are
	/// capped only at 75 megabytes, so the 200-page volume size in the description has to be set by
	/// the user. A respondent's record deletes the first section.
	/// </summary>
	public const string CanadaSccRecord = "Supreme Court of Canada — record";
	/// <summary>
	/// Name of the Federal Court applicant's record. It puts a tab divider before each document,
	/// with section dividers off. It numbers from everything, so stamped and PDF page numbers
	/// agree, uses Letter paper, caps files at 200 megabytes and makes pages searchable. Its eight
	/// sections follow the order its description cites, and a respondent's record adapts them by
	/// hand.
	/// </summary>
	public const string CanadaFederalCourtRecord = "Federal Court (Canada) — applicant’s record";
	/// <summary>
	/// Name of the Federal Court of Appeal appeal book. It matches the Federal Court record entry
	/// in tab dividers, numbering from everything, Letter paper and searchable pages. It caps files
	/// at 100 megabytes instead and sets LinkOtherVolumes false, so no link crosses into another
	/// file. Its eight sections end with the agreement on contents and the completeness
	/// certificate, both of which the user supplies.
	/// </summary>
	public const string CanadaFcaAppealBook = "Federal Court of Appeal (Canada) — appeal book";
	/// <summary>
	/// Name of the Ontario appeal book and compendium. It uses the Traditional cover, tab dividers
	/// without section dividers, Letter paper and searchable pages. Volumes split at 500 pages, and
	/// LinkOtherVolumes false keeps each volume's index linking only to its own documents. No
	/// megabyte cap and no NumberFrom are set. Its eleven sections run from the notice of appeal to
	/// the certificate.
	/// </summary>
	public const string OntarioAppealBook = "Ontario Court of Appeal — appeal book and compendium";
	/// <summary>
	/// Name of the Ontario exhibit book. Its options equal the appeal book and compendium's:
	/// Traditional cover, tab dividers, Letter paper, 500-page volumes, no cross-volume links and
	/// searchable pages. It adds an EXHIBIT NO. column keyed exhibit. It has no preset sections,
	/// since its description leaves the user to arrange the exhibits by date or in groups.
	/// </summary>
	public const string OntarioExhibitBook = "Ontario Court of Appeal — exhibit book";
	/// <summary>
	/// Name of the Ontario Superior Court motion or application record. It has the Traditional
	/// cover, tab dividers, Letter paper, 500-page volumes and searchable pages. Numbers are placed
	/// at the top centre because its description says the filing platform stamps its own at the top
	/// right and bottom right. Unlike the two Court of Appeal entries it does not set
	/// LinkOtherVolumes.
	/// </summary>
	public const string OntarioMotionRecord = "Ontario Superior Court — motion or application record";
	/// <summary>
	/// Name of the BC Court of Appeal appeal book. Numbers go at the top centre on Letter paper.
	/// Files are capped at 200 megabytes with no page cap, section dividers are off and pages are
	/// searchable. It adds an EXHIBIT NO. column keyed exhibit, the same key the Ontario exhibit
	/// book uses.
	/// </summary>
	public const string BcAppealBook = "BC Court of Appeal — appeal book";
	/// <summary>
	/// Name of the BC appeal record. Section dividers are labelled PART over five sections whose
	/// names already begin Part 1 to Part 5. Numbers are at the top centre on Letter paper, files
	/// are capped at 100 megabytes and pages are searchable. For the paper copies, its description
	/// has the user add 500-page volumes and printing on both sides, neither of which this entry
	/// sets.
	/// </summary>
	public const string BcAppealRecord = "BC Court of Appeal — appeal record";
	/// <summary>
	/// Name of the BC book of authorities. It puts a tab divider before each authority, with
	/// section dividers off, and indexes by tab and page. Numbers go at the top centre on Letter
	/// paper, files are capped at 200 megabytes and pages are searchable, with no preset sections.
	/// For a joint book, its description has the user change the title.
	/// </summary>
	public const string BcAuthorities = "BC Court of Appeal — book of authorities";
	/// <summary>
	/// Name of the Alberta extracts of key evidence. Numbering from everything makes the front page
	/// page 1, per its description, so the numbers match the PDF's page counter. Tab dividers go
	/// before each item on Letter paper, and pages are searchable. The megabyte cap is 99 rather
	/// than 100, which keeps a file under the 100 megabytes its description names.
	/// </summary>
	public const string AlbertaExtracts = "Alberta Court of Appeal — extracts of key evidence";
	/// <summary>
	/// Name of the general federal appellate appendix. It sets Letter paper, no section dividers, a
	/// TABLE OF CONTENTS heading and a date and page index. It passes two sections: docket entries
	/// first, then the rest of the record. It sets no number prefix, size or position, and
	/// MakeSearchable is not set.
	/// </summary>
	public const string UsFrapAppendix = "US Courts of Appeals — appendix (FRAP 30)";
	/// <summary>
	/// Name of the Fourth Circuit joint appendix. NumberPrefix JA gives the JA1, JA2 form its
	/// description shows, with NumberSeparator left at its default, stamped at the bottom centre in
	/// 14-point type on Letter paper. Volumes are capped at 700 pages. The index is headed TABLE OF
	/// CONTENTS, with its page column headed JA PAGE, and shows date and page. Pages are
	/// searchable, over five sections that start with the decisions under review.
	/// </summary>
	public const string UsFourthCircuit = "Fourth Circuit — joint appendix";
	/// <summary>
	/// Name of the Fifth Circuit record excerpts. It turns off the cover, section dividers, page
	/// numbering and page labels, so the record's own ROA numbers stay clear, as its description
	/// explains. It puts a tab divider before each item. The index is headed TABLE OF CONTENTS,
	/// shows only the tab, and adds an ROA CITATION column keyed roa for each item's record
	/// reference. With the cover off, the table of contents is the first page, as its description
	/// asks.
	/// </summary>
	public const string UsFifthCircuit = "Fifth Circuit — record excerpts";
	/// <summary>
	/// Name of the Ninth Circuit excerpts of record. It numbers from everything in 14 point on
	/// Letter paper and caps volumes at 300 pages. IndexInEveryVolume is false, in line with the
	/// separate index volume its description calls for. The index relabels its columns DKT NO.,
	/// DATE FILED and ER PAGE under INDEX, carrying the district court docket number in the
	/// document ID column. The four sections put the decisions under review first and the notice of
	/// appeal and docket sheet last.
	/// </summary>
	public const string UsNinthCircuit = "Ninth Circuit — excerpts of record";
	/// <summary>
	/// Name of the Federal Circuit appendix. NumberPrefix Appx, the bottom-centre position and
	/// 14-point numbers on Letter paper give the Appx1, Appx2 form in its description, which asks
	/// for no space or full stop after the prefix; NumberSeparator is not set here. The index shows
	/// document ID, date and page under DKT NO. and APPX PAGE headings. The four sections put the
	/// decision under review first, so it takes the first numbers.
	/// </summary>
	public const string UsFederalCircuit = "Federal Circuit — appendix (Appx)";
	/// <summary>
	/// Name of the California appellant's appendix. Numbering from everything makes the cover page
	/// 1 on Letter paper, as its description says. Files are capped at 100 megabytes, and
	/// IndexInEveryVolume false keeps the index in the first file, where its description puts it.
	/// The index is headed CHRONOLOGICAL INDEX with a DATE FILED column, and pages are searchable.
	/// The user changes the title for a joint or respondent's appendix.
	/// </summary>
	public const string UsCalifornia = "California Court of Appeal — appellant’s appendix";
	/// <summary>
	/// Name of the New York record on appeal. It sets Letter paper, no section dividers,
	/// 100-megabyte files, a TABLE OF CONTENTS heading with a date and page index, and searchable
	/// pages. It has six sections, ending with settlement and certification. The statement that its
	/// description places before the table of contents is one the user adds; no option here creates
	/// it.
	/// </summary>
	public const string UsNewYork = "NY Appellate Division — record on appeal";
	/// <summary>
	/// Name of the Texas appendix to a brief. It puts a tab divider before each item, with section
	/// dividers off, indexes by tab and page under INDEX TO APPENDIX, and makes pages searchable on
	/// Letter paper. No sections and no numbering options are set. Joining the appendix to the
	/// brief is a step after building, per its description.
	/// </summary>
	public const string UsTexas = "Texas Courts of Appeals — appendix to brief";
	/// <summary>
	/// Name of the New Zealand High Court common bundle. NumberPrefix 301, a full-stop separator
	/// and four digits are what give the series form its description shows, 301.0001 onwards.
	/// Documents and index are saved separately and linked, each document file named by its first
	/// page's number through SeparateByFirstPage, such as 301.0158.pdf, with an IndexFiles.Word
	/// copy of the index. The page column is headed DOCUMENT NUMBER, and a custody column keyed
	/// custody is added. Each 250-page volume starts a new series, so the user builds it separately
	/// with the next prefix and first number.
	/// </summary>
	public const string NzCommonBundle = "NZ High Court — common bundle";
	/// <summary>
	/// Name of the New Zealand case on appeal. Its options are the common bundle's without the
	/// custody column: the 301 prefix, full-stop separator and four digits, separate linked
	/// document and index files named by first page, a Word index and searchable pages. The appeal
	/// documents, pleadings and evidence runs take other prefixes, 05, 101 and 201 in its
	/// description, so each is a separate build with NumberPrefix changed.
	/// </summary>
	public const string NzCaseOnAppeal = "NZ Court of Appeal — case on appeal";
	/// <summary>
	/// Name of the New Zealand bundle of authorities. Like the other two New Zealand entries, it
	/// saves each authority and the index as separate linked files. It names each file by its
	/// document ID through SeparateByDocumentId, which is why its description asks for each
	/// authority's short name as that ID. The index shows tab and page under AUTHORITIES INDEX, and
	/// a Word copy is made. Section dividers are off and no number prefix is set.
	/// </summary>
	public const string NzAuthorities = "NZ senior courts — bundle of authorities";
	/// <summary>
	/// Name of the Singapore High Court bundle of documents. Numbers go at the top right from
	/// everything, so the cover and index are numbered too, and RestartEachVolume begins each
	/// volume again at page 1. Bookmarks use the document title only, to match the index entry. The
	/// index, headed INDEX TO BUNDLE OF DOCUMENTS, shows a tab column headed NO. and the page, plus
	/// ORIGINAL / COPY and SCOPE OF AGREEMENT columns keyed original and scope. Two sections split
	/// undisputed from disputed authenticity.
	/// </summary>
	public const string SgBundleOfDocuments = "Singapore High Court — bundle of documents";
	/// <summary>
	/// Name of the Singapore bundle of authorities. It numbers every page at the top right from
	/// everything and uses title-only bookmarks. The index is headed TABLE OF CONTENTS, with a NO.
	/// tab column and the page, and adds a RELEVANCE column keyed relevance. The four sections run
	/// statutes, subsidiary legislation, cases, secondary materials, and its description leaves
	/// sorting within each to the user. Unlike the two bundles of documents, it does not restart
	/// numbering in each volume.
	/// </summary>
	public const string SgAuthorities = "Singapore Supreme Court — bundle of authorities";
	public const string SgRecordOfAppeal = "Singapore appellate courts — record of appeal";
	/// <summary>
	/// Name of one Singapore appellate core bundle volume. Its options are the same as the record
	/// of appeal's: top-right numbers from everything, no section dividers and a tab and page
	/// index, under the title Appellant's Core Bundle. Volumes A and B are separate builds, each
	/// from page 1. The page limits in its description, such as 55 pages, are not set as a cap
	/// here.
	/// </summary>
	public const string SgCoreBundle = "Singapore appellate courts — core bundle";
	/// <summary>
	/// Name of the Singapore State Courts bundle of documents. Like the High Court bundle, it
	/// numbers at the top right from everything, restarts each volume at page 1 and has sections
	/// for undisputed and disputed authenticity. Its only custom column is ORIGINAL / COPY, keyed
	/// original as in the High Court entry. Bookmark titles and index columns take the defaults.
	/// </summary>
	public const string SgStateCourts = "Singapore State Courts — bundle of documents";
	/// <summary>
	/// Name of the Hong Kong appeal bundle. The index is headed APPEAL BUNDLE INDEX, with ITEM NO.
	/// and PAGE NO. column labels. Volumes are capped at 10000 pages and 1000 megabytes, and pages
	/// are searchable. Five sections hold the lettered groups, from documents filed in the appeal
	/// to documents in evidence below. Position is left at its default.
	/// </summary>
	public const string HkAppealBundle = "Hong Kong Court of Appeal — appeal bundle";
	/// <summary>
	/// Name of the Hong Kong commercial e-bundle, the last entry in All. It stamps numbers at the
	/// top right and uses the same 10000-page and 1000-megabyte caps as the appeal bundle.
	/// SaveSeparately Index also writes the index as a file of its own, and pages are searchable.
	/// It has three sections: pleadings and court documents, witness and expert evidence, and
	/// documents.
	/// </summary>
	public const string HkCommercialBundle = "Hong Kong Commercial List — e-bundle";

	/// <summary>The countries with built-in templates, with <c>General</c> — the form any bundle suits — first, then
	/// the countries in the order their templates are listed.</summary>
	public static IReadOnlyList<string> Countries { get; } =
	[
		General, Australia, UnitedKingdom, Ireland, Canada, UnitedStates, NewZealand, Singapore, HongKong,
	];

	/// <summary>
	/// Shorthand constructor for one catalogue entry. Every parameter up to the description is a
	/// string passed by position, so swapping two of them, such as court and name, still compiles
	/// and silently mislabels the template. The call sites keep the order country, region, court,
	/// name, source, URL, version, description. The source, URL and version land in BasedOn,
	/// BasedOnUrl and BasedOnVersion, and the options go through BundleTemplate.Portable before
	/// being stored. Because sections is a params array, a call with no trailing strings gets an
	/// empty array rather than null.
	/// </summary>
	private static BundleTemplate T(string country, string region, string court, string name, string source,
		string sourceUrl, string sourceVersion, string description, BundleOptions options, params string[] sections) =>
		new BundleTemplate
		{
			Name = name, Country = country, Region = region, Court = court,
			BasedOn = source, BasedOnUrl = sourceUrl, BasedOnVersion = sourceVersion,
			Description = description, Sections = sections,
			Options = BundleTemplate.Portable(options),
		};

	/// <summary>
	/// Every built-in template, created once in a collection expression when the class is first
	/// initialised. The two General entries come first, then the country groups in the same order
	/// as Countries. Each entry is a T call evaluated at that moment, so an exception from any of
	/// them, or from BundleTemplate.Portable, surfaces as a TypeInitializationException the first
	/// time the class is used. Nothing here checks that names are unique; each name constant is
	/// used by exactly one entry.
	/// </summary>
	public static IReadOnlyList<BundleTemplate> All { get; } = [
		T(General, "", "", "Standard bundle", "", "", "",
			"Cover, index, a divider for each section, numbered from the first document.",
			new BundleOptions()),
		T(General, "", "", "Book of authorities", "", "", "",
			"Sections for authorities, legislation and bills, each in alphabetical order (use Sort A to Z), a divider before each authority, and a linked, bookmarked PDF. For an extract of legislation, put the date it is in force at in the IN FORCE AT column (Fill in from the documents reads it from the extract); its divider says so.",
			new BundleOptions
			{
				Title = "Book of Authorities",
				TabDividers = true, SectionDividers = true,
				NumberFrom = NumberFrom.Everything,
				IndexColumns = IndexColumns.Tab | IndexColumns.PageRange,
				IndexLabels = new IndexLabels { Heading = "LIST OF AUTHORITIES", Document = "AUTHORITY" },
				CustomColumns = [new CustomColumn("inforce", "IN FORCE AT")],
			},
			"Authorities", "Legislation", "Bills"),
		T(Australia, "Federal", "Federal Court of Australia", "Federal Court eBook — one PDF (Format 2)",
			"eBooks Practice Note (GPN-eBOOKS), Format 2",
			"https://www.fedcourt.gov.au/law-and-practice/practice-documents/practice-notes/gpn-ebooks", "Read September 2026",
			"One bookmarked PDF, numbered in order from the cover so each page’s number matches its place in the PDF, with page labels, a linked index and nested bookmarks, each document’s titled with its tab and description, such as “01. Originating application” (GPN-eBOOKS, Format 2). The eLodgment portal takes files of up to 30 MB; the Court’s technical guide has a larger eBook given to the District Registry as one volume, by a file-sharing link or on a USB. Check the practice note and any orders in your matter.",
			new BundleOptions
			{
				Title = "Court Book",
				NumberFrom = NumberFrom.Everything, PageLabels = true, LinkIndex = true,
				KeepDocumentBookmarks = true, SubsectionDividers = false,
				BookmarkTitles = BookmarkTitles.NumberedTitle,
				IndexColumns = IndexColumns.Tab | IndexColumns.Date | IndexColumns.PageRange,
			}),
		T(Australia, "Federal", "Federal Court of Australia", "Federal Court eBook — separate PDFs (Format 1)",
			"eBooks Practice Note (GPN-eBOOKS), Format 1",
			"https://www.fedcourt.gov.au/law-and-practice/practice-documents/practice-notes/gpn-ebooks", "Read September 2026",
			"A PDF for each document in a folder for its section, with an index PDF whose lines link to them by relative path, numbered in order across the whole book (GPN-eBOOKS, Format 1). Keep the folder together when you lodge or send it. Check the practice note and any orders in your matter.",
			new BundleOptions
			{
				Title = "Court Book",
				NumberFrom = NumberFrom.Everything, PageLabels = true,
				SaveSeparately = SeparateParts.Documents | SeparateParts.Index, LinkSeparateFiles = true,
				BookmarkTitles = BookmarkTitles.NumberedTitle,
				IndexColumns = IndexColumns.Tab | IndexColumns.Date | IndexColumns.PageRange,
			}),
		T(Australia, "Federal", "Federal Court of Australia", FullCourtAppealBook,
			"Appeals Practice Note (APP 2), paras 3.2–3.5; Federal Court Rules 2011 Div 36.5",
			"https://www.fedcourt.gov.au/law-and-practice/practice-documents/practice-notes/app2", "Reissued June 2026",
			"A digital appeal book as one bookmarked PDF, with the index at the front giving each document’s tab, date and page and linking to it. Pages are numbered one after another from the first page, whatever each document’s own numbering, so each stamped number matches the PDF page. Scanned pages are made searchable. Each document’s bookmark gives its tab and description, such as “01. Notice of appeal”. The contents are those in Division 36.5 (or 33.2 for appeals from tribunals) as settled with the Registrar, and annexures should be bookmarked under their affidavit. Check Practice Note APP 2 and any directions from the presiding judge’s chambers.",
			new BundleOptions
			{
				Title = "Appeal Book",
				NumberFrom = NumberFrom.Everything, BookmarkTitles = BookmarkTitles.NumberedTitle,
				MakeSearchable = true,
			}),
		T(Australia, "Federal", "High Court of Australia", HighCourtCoreAppealBook,
			"High Court Rules 2004 r 42.13; Registry information sheet on core appeal books and further materials",
			"https://hcourt.gov.au/assets/registry/information/Info-FullCourt-books-Jan2025.pdf", "January 2025",
			"A core appeal book in the order rule 42.13 sets: the documents in the primary court, in the court below and in the High Court. Every page, the title page and index included, is numbered in red at the top centre, starting at 2 because the Digital Lodgment System adds its cover sheet as page 1. Volumes are kept to 500 pages and 50 MB, each with the whole index. Settle the documents with the Registrar from a draft index first; the rule’s line numbers in the margin are not added. In later volumes, leave a number free for the cover sheet. Check the High Court Rules, the Registry’s information sheet and any directions in your matter.",
			new BundleOptions
			{
				Title = "Core Appeal Book",
				SectionDividers = false,
				Position = NumberPosition.TopCentre,
				NumberColour = NumberColour.Red,
				NumberFrom = NumberFrom.Everything, FirstNumber = 2,
				IndexColumns = IndexColumns.Date | IndexColumns.Page,
				MaximumPagesPerVolume = 500, MaximumMegabytesPerVolume = 50,
			},
			"Documents in the primary court", "Documents in the court below", "Documents in the High Court"),
		T(Australia, "Federal", "High Court of Australia", HighCourtFurtherMaterials,
			"High Court Rules 2004 rr 44.02–44.03; Registry information sheet on core appeal books and further materials",
			"https://hcourt.gov.au/assets/registry/information/Info-FullCourt-books-Jan2025.pdf", "January 2025",
			"A book of further materials: what was before the court below, is not in the core appeal book and is referred to in your submissions. Numbered like the core appeal book, in red at the top centre from 2 on the title page, in volumes of no more than 500 pages and 50 MB. Add “Appellant’s” or “Respondent’s” to the title, and annotate your submissions to these page numbers. Check the High Court Rules, the Registry’s information sheet and any directions in your matter.",
			new BundleOptions
			{
				Title = "Book of Further Materials",
				SectionDividers = false,
				Position = NumberPosition.TopCentre,
				NumberColour = NumberColour.Red,
				NumberFrom = NumberFrom.Everything, FirstNumber = 2,
				IndexColumns = IndexColumns.Date | IndexColumns.Page,
				MaximumPagesPerVolume = 500, MaximumMegabytesPerVolume = 50,
			}),
		T(Australia, "Federal", "High Court of Australia", HighCourtAuthorities,
			"Practice Direction No 2 of 2024 and the Court’s example joint book of authorities index",
			"https://hcourt.gov.au/assets/registry/Forms2024/JBA-Index_2025.docx", "Example index 2025",
			"A joint book of authorities in Parts, as in the Court’s example index, with each authority numbered, a column for the version or citation and one for where your submissions refer to it. Pages are numbered in red at the top centre, continuously, and each authority is also saved as its own PDF. Put the certificate in as the first document, download legislation rather than scanning it, and check whether each Part must be its own volume. Check Practice Direction No 2 of 2024 and any directions in your matter.",
			new BundleOptions
			{
				Title = "Joint Book of Authorities",
				Position = NumberPosition.TopCentre,
				NumberColour = NumberColour.Red,
				NumberFrom = NumberFrom.Everything,
				SectionDividerLabel = "PART",
				IndexLabels = new IndexLabels { Heading = "INDEX", Tab = "NO." },
				IndexColumns = IndexColumns.Tab | IndexColumns.Page,
				CustomColumns =
				[
					new CustomColumn("citation", "VERSION / CITATION"),
					new CustomColumn("reference", "REFERENCE"),
				],
				SaveSeparately = SeparateParts.Documents,
				MaximumMegabytesPerVolume = 50,
			},
			"Principal legislation", "Other legislation", "Cases — Commonwealth Law Reports",
			"Cases — other report series", "Other materials"),
		T(Australia, "New South Wales", "Supreme Court of New South Wales", "NSW Supreme Court — Court Book (SC Eq 1)",
			"Practice Note SC Eq 1, Annexure A",
			"https://supremecourt.nsw.gov.au/documents/Practice-and-Procedure/Practice-Notes/equity-practice-notes/current/20230629_SC_Eq_1_Case_Management.pdf", "Practice note of 29 June 2023",
			"Practice Note SC Eq 1 (NSW Supreme Court, Equity): sections for process and pleadings, affidavits (without annexures that are primary documents), documentary evidence in date order and expert evidence; pages numbered one after another; not more than one index. Documentary evidence is numbered without tabs unless the Court directs otherwise, so the index has no tab column and each bookmark gives the document’s description. Annotate the affidavits to the Court Book (Cross-refs can link their “CB” references). If the Court orders a separate PDF for each section, number by section. Check the practice note and any orders in your matter.",
			new BundleOptions
			{
				Title = "Court Book",
				NumberFrom = NumberFrom.Everything, PageLabels = true, LinkIndex = true,
				IndexInEveryVolume = false,
				BookmarkTitles = BookmarkTitles.TitleOnly,
				IndexColumns = IndexColumns.Date | IndexColumns.PageRange,
			},
			"Process and pleadings", "Affidavits", "Documentary evidence", "Expert evidence"),
		T(Australia, "New South Wales", "Supreme Court of New South Wales — Court of Appeal", NswRedBook,
			"UCPR 2005 Part 51 (r 51.25); Practice Note SC CA 1",
			"https://supremecourt.nsw.gov.au/documents/Practice-and-Procedure/Practice-Notes/court-of-appeal-practice-notes/current/2023_05_08_PN_SC_CA_1_-_Court_of_Appeal.pdf", "Practice note of 8 May 2023",
			"One part of the appeal book: the Red Book (pleadings and the decision below) or the Black Book (transcript and submissions below), with its own title page and an index giving where each document starts. Pages are numbered one after another through the book, in volumes of no more than 250 pages, each with the whole index, and saved as searchable PDFs. Change the title to Black Book for that part. Each document page carries the letters A to Z spread evenly down its right margin, as rule 51.25(4) asks. A book of 300 pages or fewer needs no volumes: set the volume size to none. Check UCPR Part 51, Practice Note SC CA 1 and any orders in your matter.",
			new BundleOptions
			{
				Title = "Red Book",
				SectionDividers = false,
				MarginLetters = MarginLetters.Right,
				MaximumPagesPerVolume = 250,
				MakeSearchable = true,
			}),
		T(Australia, "New South Wales", "Supreme Court of New South Wales — Court of Appeal", NswBlueBook,
			"UCPR 2005 rr 51.25(6), 51.29; Practice Note SC CA 1",
			"https://supremecourt.nsw.gov.au/documents/Practice-and-Procedure/Practice-Notes/court-of-appeal-practice-notes/current/2023_05_08_PN_SC_CA_1_-_Court_of_Appeal.pdf", "Practice note of 8 May 2023",
			"The Blue Book of exhibits from the court below. The index has a column for each exhibit’s mark and one for the Black Book page where it was marked, as rule 51.25(6) asks; fill them in on the Index tab. Pages are numbered one after another, with A to Z down the right margin, in volumes of no more than 250 pages with the whole index in each, saved as searchable PDFs. Check UCPR Part 51, Practice Note SC CA 1 and any orders in your matter.",
			new BundleOptions
			{
				Title = "Blue Book",
				SectionDividers = false,
				MarginLetters = MarginLetters.Right,
				CustomColumns =
				[
					new CustomColumn("exhibit", "EXHIBIT"),
					new CustomColumn("marked", "BLACK BOOK PAGE WHERE MARKED"),
				],
				MaximumPagesPerVolume = 250,
				MakeSearchable = true,
			}),
		T(Australia, "Victoria", "Supreme Court of Victoria", "Victoria Supreme Court — eCourt book",
			"Electronic court books guide and template orders",
			"https://www.supremecourt.vic.gov.au/going-to-court/virtual-hearings/electronic-court-books-for-virtual-courtrooms", "Read September 2026",
			"Supreme Court of Victoria eCourt book guide and template orders: one PDF of the documents in date order, each page’s stamped number matching the page number the PDF shows, each document bookmarked by its short name, fully text searchable (scans are read), volumes of no more than 10,000 pages, and an index with the date, description and first page, linked. A supplementary book carries on from the last page number: set the first number to follow it. Check the orders in your matter.",
			new BundleOptions
			{
				Title = "Court Book",
				SectionDividers = false,
				NumberFrom = NumberFrom.Everything, PageLabels = true, NumberDigits = 4,
				LinkIndex = true, MakeSearchable = true,
				MaximumPagesPerVolume = 10000,
				BookmarkTitles = BookmarkTitles.TitleOnly,
				IndexColumns = IndexColumns.Date | IndexColumns.Page,
			},
			"Documents"),
		T(Australia, "Queensland", "Supreme Court of Queensland", "Queensland eTrial eCourtbook",
			"Practice Direction 10 of 2011 (eTrials) and the Court’s 2026 guide to the electronic management of documents",
			"https://www.courts.qld.gov.au/__data/assets/pdf_file/0003/851088/sc-pd10of2011.pdf", "Read October 2026",
			"One PDF per document, named by its document ID (such as PLA0001), in a Documents folder beside the eTrial index: an Excel workbook with the columns of the Court’s 2026 Document Management Spreadsheet, each row linking to its file. Give each attachment its own ID and its host’s ID under Host Document ID; a document that is no one’s attachment is its own host. Fill in from the documents (Index tab) puts in Document Type, Author and Recipient where the titles and documents say; check them before building, and keep every cell to 250 characters. Excel can save the workbook as .xls if the registry wants that. Check the practice direction, the Court’s guide and any orders in your matter.",
			new BundleOptions
			{
				Title = "eCourtbook",
				Cover = false, SectionDividers = false, NumberPages = false, PageLabels = false,
				SaveSeparately = SeparateParts.Documents, SeparateByDocumentId = true,
				IndexFiles = IndexFiles.Excel, IndexFileStyle = IndexFileStyle.QueenslandETrial,
				IndexColumns = IndexColumns.DocumentId | IndexColumns.Date,
				CustomColumns =
				[
					new CustomColumn("type", "Document Type"),
					new CustomColumn("host", "Host Document ID"),
					new CustomColumn("author", "Author"),
					new CustomColumn("recipient", "Recipient"),
				],
			}),
		T(Australia, "Queensland", "Supreme Court of Queensland — Court of Appeal", QldRecordBook,
			"Practice Direction 3 of 2013; Court of Appeal Registry guidelines for preparing a civil appeal record book",
			"https://www.courts.qld.gov.au/__data/assets/pdf_file/0009/849420/coa-fs-record-book-guidelines.pdf", "Guidelines of August 2022",
			"A civil record book whose index describes each document, annexure and exhibit and gives its page. Pages are numbered one after another at the bottom centre, in volumes of about 250 pages (30 mm) each with the whole index, and the electronic copy is a searchable replica of the hard copy. The Registrar must approve the agreed index before you compile the book; leave out outlines of argument and duplicates. The index pages are numbered in small Roman numerals (i, ii, iii), as the guidelines ask. Check Practice Direction 3 of 2013, the Registry’s guidelines and any orders in your matter.",
			new BundleOptions
			{
				Title = "Record Book",
				SectionDividers = false,
				RomanFrontPages = true,
				Position = NumberPosition.BottomCentre,
				MaximumPagesPerVolume = 250,
				MakeSearchable = true,
			}),
		T(Australia, "Western Australia", "Supreme Court of Western Australia — Court of Appeal", WaAppealBook,
			"Supreme Court (Court of Appeal) Rules 2005 rr 35–41",
			"https://www.legislation.wa.gov.au/legislation/prod/filestore.nsf/FileURL/mrdoc_43745.htm/$FILE/Supreme%20Court%20(Court%20of%20Appeal)%20Rules%202005%20-%20%5B00-g0-00%5D.html", "Compilation 00-g0-00",
			"One part of the appeal book, built as its own book with a cover and index: the White part (appeal papers), the Blue part (decision, reasons and pleadings below) or the Green part (transcript and exhibits). Pages are numbered one after another through the part, the cover and index not counted, in searchable volumes of no more than 500 pages and 200 MB, each opening with the cover and index. Each document page carries letters down the left margin every 50 mm, one of the ways rule 39(2) allows. Retitle it for each part, follow the indexes the Registrar settles, and add the Form 14A certificate yourself. Check rules 35 to 41 and any orders in your matter.",
			new BundleOptions
			{
				Title = "Appeal Book",
				SectionDividers = false,
				MarginLetters = MarginLetters.Left, MarginLetterSpacing = 50,
				MaximumPagesPerVolume = 500, MaximumMegabytesPerVolume = 200,
				MakeSearchable = true,
			}),
		T(Australia, "", "Courts across Australia", "Annexures to an affidavit",
			"",
			"", "",
			"The annexures to an affidavit: an index, then each annexure behind a certificate page naming the deponent, the date and who it was sworn or affirmed before. Put the deponent’s initials in the tab prefix, such as JL-.",
			new BundleOptions
			{
				Title = "Annexures",
				SectionDividers = false, TabDividers = true,
				TabPrefix = "",
				TabDividerWording = "This is the annexure marked “{tab}” now produced and shown to {deponent} at the time of swearing or affirming their affidavit on {sworn}.\n\nBefore me:\n\n{before}",
				IndexLabels = new IndexLabels { Heading = "INDEX OF ANNEXURES", Tab = "ANNEXURE" },
			}),
		T(UnitedKingdom, "England and Wales", "Civil courts of England and Wales", EnglandEBundle,
			"General guidance on electronic court bundles",
			"https://www.judiciary.uk/guidance-and-resources/general-guidance-on-electronic-court-bundles/", "Guidance of 29 November 2021",
			"A single PDF hearing bundle, numbered from its first page so each stamped number matches the PDF page number, with a linked index, a bookmark for every section and document giving its description and page number, scanned pages made searchable, and opening at 100%. Name the file yourself (case number, short name, what it holds), keep pictures under 300 dpi, and send anything added later as a new section at the end. A court’s own guide takes priority. Since 2 March 2026 family proceedings follow Practice Direction 27A instead: use the family templates. Check the guidance and any orders in your matter.",
			new BundleOptions
			{
				Title = "Hearing Bundle",
				NumberFrom = NumberFrom.Everything,
				BookmarkTitles = BookmarkTitles.TitleAndPage,
				OpenAtActualSize = true, MakeSearchable = true,
			}),
		T(UnitedKingdom, "England and Wales", "High Court and County Court", EnglandTrialBundle,
			"CPR r 39.5; Practice Direction 32, paras 27.3–27.15",
			"https://www.justice.gov.uk/courts/procedure-rules/civil/rules/part32/pd_part32#27.1", "Read October 2026",
			"A trial bundle in the order of PD 32 para 27.5, paginated continuously with an index giving each document’s description and page, and a divider between each group. The PDF’s page numbers match the stamped ones, as the electronic bundle guidance asks. Remove the sections you don’t need, agree the contents with the other side, and consider whether a core bundle is needed. Check CPR r 39.5, PD 32 para 27, the court guide for your list and any orders in your matter.",
			new BundleOptions
			{
				Title = "Trial Bundle",
				NumberFrom = NumberFrom.Everything,
				BookmarkTitles = BookmarkTitles.TitleAndPage,
				OpenAtActualSize = true, MakeSearchable = true,
			},
			"Claim form and statements of case", "Case summary and chronology",
			"Requests for further information and responses", "Witness statements and witness summaries",
			"Hearsay notices", "Notices of intention to rely on plans, photographs etc.",
			"Medical reports and responses", "Experts’ reports and responses",
			"Orders giving directions for trial", "Other necessary documents"),
		T(UnitedKingdom, "England and Wales", "Court of Appeal (Civil Division)", EnglandCoreBundle,
			"CPR PD 52C paras 14 and 27; Form 204, How to prepare an appeal bundle",
			"https://www.justice.gov.uk/courts/procedure-rules/civil/rules/part52/practice-direction-52c-appeals-to-the-court-of-appeal", "Read October 2026",
			"The core bundle as one PDF, with a linked index at the front and pages numbered one after another at the bottom right, matching the PDF. Put the documents in the order of the Civil Appeals Office core bundle index form for your kind of appeal, and nothing else; for the hearing, add the respondent’s notice, replacement skeletons and orders made since. The numbers are bold, as Form 204 asks; check that no page’s text is made smaller than 12 point. Check PD 52C, the index form and any orders in your matter.",
			new BundleOptions
			{
				Title = "Core Bundle",
				SectionDividers = false,
				IndexColumns = IndexColumns.Tab | IndexColumns.Page,
				NumberFrom = NumberFrom.Everything,
				MakeSearchable = true,
			}),
		T(UnitedKingdom, "England and Wales", "Court of Appeal (Civil Division)", EnglandSupplementaryBundle,
			"CPR PD 52C para 27; Form 204",
			"https://www.justice.gov.uk/courts/procedure-rules/civil/rules/part52/practice-direction-52c-appeals-to-the-court-of-appeal", "Read October 2026",
			"A supplementary bundle with a linked index at the front giving each document’s date and page, every page numbered one after another at the bottom right to match the PDF. Add the documents in date order, and only those that were before the lower court and that the Court needs to read. It must not go over 350 pages without permission: the check before building shows the total. Check PD 52C and any orders in your matter.",
			new BundleOptions
			{
				Title = "Supplementary Bundle",
				SectionDividers = false,
				IndexColumns = IndexColumns.Date | IndexColumns.Page,
				NumberFrom = NumberFrom.Everything,
				MakeSearchable = true,
			}),
		T(UnitedKingdom, "England and Wales", "Court of Appeal (Civil Division)", EnglandAuthorities,
			"CPR PD 52C para 29; Practice Direction (Citation of Authorities) 2012",
			"https://www.justice.gov.uk/courts/procedure-rules/civil/rules/part52/practice-direction-52c-appeals-to-the-court-of-appeal", "Read October 2026",
			"A joint bundle of authorities with a tab and divider for each authority, a linked index and page numbers that match the PDF. Use the most authoritative report, mark the passages relied on with a line in the margin before adding them, and don’t use landscape or reduced copies. It should not normally hold more than 10 authorities, and the advocates must certify it. Check PD 52C, the Citation of Authorities direction and any orders in your matter.",
			new BundleOptions
			{
				Title = "Bundle of Authorities",
				SectionDividers = false,
				TabDividers = true,
				IndexColumns = IndexColumns.Tab | IndexColumns.Page,
				NumberFrom = NumberFrom.Everything,
				MakeSearchable = true,
			}),
		T(UnitedKingdom, "England and Wales", "Family Court and Family Division", FamilyFinancialRemedy,
			"FPR PD 27A, chapter 6 and paras 10–14",
			"https://www.justice.gov.uk/courts/procedure-rules/family/practice_directions/pd_part_27a", "In force 2 March 2026",
			"A financial remedy bundle with the index at the front and every page, divider pages included, numbered one after another to match the PDF, each bookmark giving the document’s description and page number, opening at 100%. The sections follow para 6.3 from applications and orders on, with Forms E and replies to questionnaires under statements. Para 6.5 numbers the preliminary documents separately from the rest, so build them as a bundle of their own, from page 1. Keep to 350 pages unless the court allows more (the check before building shows the total), put authorities in a separate bundle, and name the file with the hearing date, case number, short name and what it is. Check FPR PD 27A and any orders in your matter.",
			new BundleOptions
			{
				Title = "Court Bundle",
				Cover = false,
				NumberFrom = NumberFrom.Everything,
				BookmarkTitles = BookmarkTitles.TitleAndPage,
				OpenAtActualSize = true, MakeSearchable = true,
			},
			"Applications and orders", "Statements and affidavits", "Experts’ reports and other reports", "Other documents"),
		T(UnitedKingdom, "England and Wales", "Family Court and Family Division", FamilyChildren,
			"FPR PD 27A, chapter 7 and paras 1.2 and 11–14",
			"https://www.justice.gov.uk/courts/procedure-rules/family/practice_directions/pd_part_27a", "In force 2 March 2026",
			"A bundle for children cases and other proceedings outside financial remedies. The index at the front is not numbered, and pages are numbered by section, A1, A2 … B1 …, starting again in each lettered section, with each bookmark giving the document’s description and page number, opening at 100%. Preliminary documents are always section A, even when empty; take out the sections that don’t apply but keep the letters the same as any earlier bundle. The birth certificate section is for public law case management hearings only. Keep to 350 pages unless the court allows more. Check FPR PD 27A and any orders in your matter.",
			new BundleOptions
			{
				Title = "Court Bundle",
				Cover = false, Style = NumberStyle.BySection,
				BookmarkTitles = BookmarkTitles.TitleAndPage,
				OpenAtActualSize = true, MakeSearchable = true,
			},
			"Preliminary documents", "Applications and orders", "Statements and affidavits",
			"Care plans", "Experts’ reports and other reports", "Medical records",
			"Police disclosure", "Birth certificate", "Other documents"),
		T(UnitedKingdom, "England and Wales", "Employment Tribunals (England and Wales)", EmploymentTribunal,
			"Presidential Guidance on mode and listing of hearings, remote participation and electronic documents, paras 24–25",
			"https://www.judiciary.uk/wp-content/uploads/2026/06/PG-mode-and-listing-of-hearings-remote-participation.pdf", "4 June 2026",
			"An electronic hearing file whose linked index is page 1, with every page numbered one after another to match the PDF, A4 generated pages and every page made searchable. Witness statements go in a separate file, and documents added later go at the end, carrying on the numbering. The guidance asks for bookmarks to significant documents only; Quabelio bookmarks each document, so take out the ones you don’t need. Check the Presidential Guidance and any orders in your matter.",
			new BundleOptions
			{
				Title = "Hearing File", Cover = false, SectionDividers = false,
				NumberFrom = NumberFrom.Everything,
				MakeSearchable = true,
			}),
		T(UnitedKingdom, "UK Supreme Court", "The Supreme Court of the United Kingdom", UkscMainBundle,
			"Supreme Court Rules 2024 r 29; Practice Direction 5",
			"https://www.legislation.gov.uk/uksi/2024/949/made", "Rules in force 2 December 2024",
			"The main hearing bundle as one file: the key documents, the other documents the parties want before the Justices, and the authorities. Pages are numbered from the first page at the foot right to match the PDF, with a linked index and bookmarks that follow it. Put authorities in alphabetical order, divided into domestic, Strasbourg, foreign and academic material where it helps, with only the pages needed, and put their separate index first in that section. Check the Supreme Court Rules 2024, Practice Direction 5 and any directions in your appeal.",
			new BundleOptions
			{
				Title = "Main Hearing Bundle",
				NumberFrom = NumberFrom.Everything,
				MakeSearchable = true,
			},
			"Key documents", "Other documents", "Authorities"),
		T(UnitedKingdom, "UK Supreme Court", "The Supreme Court of the United Kingdom", UkscKeyDocuments,
			"Supreme Court Rules 2024 r 28; Practice Direction 5",
			"https://www.legislation.gov.uk/uksi/2024/949/made", "Rules in force 2 December 2024",
			"The key documents bundle: the statement of facts and issues, the written cases and the orders and judgments below, with tab sheets to print for the paper copies. Its page numbers should match the main hearing bundle, so set the first number to where these documents start there. Check the Supreme Court Rules 2024, Practice Direction 5 and any directions in your appeal.",
			new BundleOptions
			{
				Title = "Key Documents Bundle",
				TabSheets = true, MakeSearchable = true,
			},
			"Statement of facts and issues", "Written cases", "Orders and judgments below"),
		T(UnitedKingdom, "Scotland", "Court of Session (Inner House)", ScotlandAppendix,
			"Practice Note No. 3 of 2011 paras 79–82; Practice Note No. 2 of 2021; Court of Session guidance for court users",
			"https://www.scotcourts.gov.uk/media/tbjobrqd/court-of-session-practice-note-no2-of-2021-causes-in-the-inner-house-hearings-by-video-conference.pdf", "Guidance updated March 2026",
			"An appendix for a reclaiming motion or appeal, every page numbered one after another from the first page of the first document, with a prefix to keep the numbers apart from the documents’ own, a linked index and bookmarks. Include only what was before the court at first instance and is needed for the issues, and set a transcription beside any illegible document. Over 500 pages (without notes of evidence) also needs a core bundle, usually of no more than 150 pages. Check the practice notes and any orders in your matter.",
			new BundleOptions
			{
				Title = "Appendix",
				NumberPrefix = "A", NumberSeparator = " ",
				SectionDividers = false,
				MakeSearchable = true,
			}),
		T(UnitedKingdom, "Scotland", "Court of Session (Outer House)", ScotlandProductions,
			"Court of Session guidance for court users paras 13–26; Practice Note No. 1 of 2017 (commercial actions)",
			"https://scotcourts.gov.uk/media/rvfda5hh/court-of-session-guidance-as-from-1-december-2025-updated-march-2026.pdf", "Updated March 2026",
			"Productions in one PDF with the inventory of productions as their index, also saved as its own document as the guidance asks. Put each production’s number, such as 6/1, as its tab. Lodge through Civil Online or by email (large files by Objective Connect), and agree with the Clerk how productions will be used at the hearing, often as a joint PDF bundle. Check the Court of Session guidance and any orders in your matter.",
			new BundleOptions
			{
				Title = "Productions",
				Cover = false, SectionDividers = false,
				IndexLabels = new IndexLabels { Heading = "INVENTORY OF PRODUCTIONS", Tab = "NO." },
				IndexColumns = IndexColumns.Tab | IndexColumns.Date,
				SaveSeparately = SeparateParts.Index,
			}),
		T(UnitedKingdom, "Northern Ireland", "Court of Judicature of Northern Ireland", NiEBundle,
			"Practice Direction 2/2022, Submission and format of e-bundles",
			"https://www.judiciaryni.uk/files/judiciaryni/decisions/Practice%20Direction%202%20%202022%20Submission%20and%20Format%20of%20e-bundles%20%28%28Approved%20by%20LCJ%29.pdf", "In effect 1 June 2022",
			"A single PDF numbered at the bottom right in one run from its first page, so the stamped numbers match the PDF page numbers, with a linked index, a bookmark for each document and scanned pages made searchable. Name the file in the ICOS form, send it by cloud link (by email only if 10 MB or less), lodge matching paper copies, and carry the numbering on in any supplemental bundle. Check Practice Direction 2/2022, any practice direction for your list and any orders in your matter.",
			new BundleOptions
			{
				Title = "Hearing Bundle",
				NumberFrom = NumberFrom.Everything,
				MakeSearchable = true,
			}),
		T(UnitedKingdom, "Northern Ireland", "Court of Appeal in Northern Ireland", NiAppealBook,
			"Practice Direction 6/2011 paras 18–28; Practice Direction 2/2022",
			"https://www.judiciaryni.uk/files/judiciaryni/decisions/Practice%20Direction%20No%206%20of%202011.pdf", "As amended to 2021",
			"A civil appeal book with an index and a divider before each document, numbered at the bottom right from page 1 to the end to match the PDF. The index gives each document’s tab, date and pages and links to it, and the sections follow para 23. Lodge four copies at least 13 working days before listing; over 500 pages (without transcripts) you also need an agreed core bundle of no more than 250. Criminal appeals and cases stated have other contents. Check the practice directions and any orders in your matter.",
			new BundleOptions
			{
				Title = "Appeal Book",
				TabDividers = true,
				NumberFrom = NumberFrom.Everything,
				IndexColumns = IndexColumns.Tab | IndexColumns.Date | IndexColumns.PageRange,
				MakeSearchable = true,
			},
			"Notice of appeal and respondent’s notice", "Judgment or order appealed", "Pleadings",
			"Transcripts", "Affidavits and exhibits", "Legal aid certificate", "Other relevant documents"),
		T(UnitedKingdom, "Northern Ireland", "High Court, King’s Bench Division (Commercial Hub)", NiCommercialBundle,
			"Practice Direction No 1 of 2019 (Commercial Hub) paras 41–46",
			"https://www.judiciaryni.uk/files/judiciaryni/decisions/Practice%20Direction%2001-19.pdf", "2019",
			"Trial Bundle 1 with the para 43 contents in order, numbered from 1 to the end at the bottom right, with a linked index. Build the later bundles, TB2 for expert reports and TB3 onwards for documents in date order, as bundles of their own, each numbered from 1 and kept to 300 single-sided sheets. Prepare the core bundle four weeks before trial and label each bundle on its spine. Check Practice Direction No 1 of 2019 and any orders in your matter.",
			new BundleOptions
			{
				Title = "Trial Bundle 1", NumberFrom = NumberFrom.Everything, MakeSearchable = true,
			},
			"Pleadings", "Skeleton arguments and written openings", "Case summary and list of issues",
			"List of facts", "Updated costs breakdown", "Witness statements", "Agreed chronology"),
		T(Ireland, "", "Court of Appeal", IrelandCoreBook,
			"Practice Direction CA06 paras 14–19; Court of Appeal e-filing information notice of 20 April 2020",
			"https://courts.ie/practice-directions/full-practice-direction?url=submissions--books-of-appeal-and-authorities-in-civil-appeals-coa", "Operative 3 October 2022",
			"The Core Book as one indexed A4 PDF with no cover, holding the CA06 para 18A documents in order. Numbering starts on the index and runs at the bottom centre, so the printed numbers match the PDF, with a linked index, a bookmark for each document and scanned pages made searchable. Label the file “CA [record no.] CORE”, agree the index with the respondents eight weeks before the hearing and lodge four paper copies four weeks before. The book of pleadings takes the same settings. Check CA06, the information notice and any orders in your matter.",
			new BundleOptions
			{
				Title = "Core Book",
				Cover = false, SectionDividers = false,
				Position = NumberPosition.BottomCentre,
				NumberFrom = NumberFrom.Everything,
				OpenAtActualSize = true, MakeSearchable = true,
			},
			"Order of the High Court", "Judgment", "Notice of appeal",
			"Respondent’s notice", "Appellant’s submissions", "Respondent’s submissions"),
		T(Ireland, "", "Court of Appeal", IrelandEvidenceBook,
			"Practice Direction CA06 paras 16–18; Court of Appeal e-filing information notice of 20 April 2020",
			"https://courts.ie/news/court-of-appeal----covid-19---e-filing-information-notice---20-04-2020", "Operative 3 October 2022",
			"The book of evidence as one A4 PDF with no cover, numbered from the index at the bottom centre to match the PDF, with a linked index, a column for the deponent or party, a bookmark for each document and scanned pages made searchable. Describe each exhibit in the index, put affidavits in date order, mark the extracts relied on where affidavits or exhibits run over 100 pages, and include only agreed transcript extracts after a trial of more than four days. Label the file “CA [record no.] EVID”. Check CA06, the information notice and any orders in your matter.",
			new BundleOptions
			{
				Title = "Book of Evidence",
				Cover = false,
				Position = NumberPosition.BottomCentre,
				NumberFrom = NumberFrom.Everything,
				CustomColumns = [new CustomColumn("deponent", "DEPONENT / PARTY")],
				OpenAtActualSize = true, MakeSearchable = true,
			},
			"Affidavits and exhibits", "Index of witnesses", "Transcripts", "Documents admitted in evidence", "Expert reports"),
		T(Ireland, "", "Court of Appeal", IrelandAuthorities,
			"Practice Direction CA06, “Authorities”; Court of Appeal e-filing information notice of 20 April 2020",
			"https://courts.ie/practice-directions/full-practice-direction?url=submissions--books-of-appeal-and-authorities-in-civil-appeals-coa", "Operative 3 October 2022",
			"An indexed book of authorities with a divider before each, in sections in the order CA06 sets, numbered at the bottom centre with a linked index and searchable pages. Agree the list (the appellant sends a draft eight weeks before the hearing), use the Irish Reports or ILRM where a case is reported there, keep Irish and EU cases in date order within their sections, and label the file “CA [record no.] AUTHS”. The direction does not fix how authorities are numbered. Check CA06, the information notice and any orders in your matter.",
			new BundleOptions
			{
				Title = "Book of Authorities",
				Cover = false,
				TabDividers = true,
				Position = NumberPosition.BottomCentre,
				NumberFrom = NumberFrom.Everything,
				IndexColumns = IndexColumns.Tab | IndexColumns.Page,
				OpenAtActualSize = true, MakeSearchable = true,
			},
			"Constitutional provisions", "EU Treaties and secondary legislation", "Irish statutory provisions",
			"Irish cases", "CJEU and General Court decisions and Advocate General opinions",
			"International authorities", "Other materials"),
		T(Ireland, "", "High Court (Commercial List)", IrelandCommercialBooks,
			"Practice Direction HC122, Commercial Court list, “The format of the court books for a trial”",
			"https://courts.ie/practice-directions/full-practice-direction?url=commercial-court-list-hc", "Operative 2 October 2023",
			"The six trial books as sections, each behind a divider, with page numbers and a linked index; the electronic books must match the paper ones. If each book is to be its own booklet, build each as a bundle of its own. Put pleadings in date order, agree the core documents, and follow the Commercial List’s transmission and file naming protocols. Check Practice Direction HC122 and any orders in your matter.",
			new BundleOptions
			{
				Title = "Trial Books",
				SectionDividerLabel = "BOOK",
				MakeSearchable = true,
			},
			"Pleadings", "Core documents", "Legal submissions", "Witness statements", "Authorities", "Non-core authorities"),
		T(Ireland, "", "Supreme Court", IrelandSupremeCourt,
			"Practice Direction SC19 paras 19, 22 and 32",
			"https://courts.ie/practice-directions/full-practice-direction?url=conduct-of-proceedings-in-supreme-court-sc1", "Revised 14 May 2025",
			"An indexed A4 case management booklet with the para 19(f) documents in order, numbered one after another, with a linked index and searchable pages. Leave room for anything the case management judge directs, and file three copies at least four days before the first case management hearing. Check Practice Direction SC19 and any orders in your matter.",
			new BundleOptions
			{
				Title = "Case Management Booklet",
				SectionDividers = false,
				MakeSearchable = true,
			},
			"Order appealed", "Judgment", "Other relevant rulings", "Application for leave", "Notice of appeal",
			"Respondent’s notice", "Determination granting leave", "Notice of intention to proceed",
			"Appellant’s submissions", "Respondent’s submissions", "Joint document"),
		T(Canada, "Federal", "Supreme Court of Canada", CanadaSccRecord,
			"Guidelines for preparing documents to be filed with the Supreme Court of Canada",
			"https://www.scc-csc.ca/filing-depot/guide/", "Page modified 8 September 2026",
			"An appellant’s record in Parts I to IV (judgments and reasons below, pleadings and orders, evidence, exhibits) on Letter paper. Pages are numbered at the top centre from the first document, the table of contents in small Roman numerals, with each Part and document bookmarked and files of no more than 75 MB. A respondent’s record leaves out Part I: delete that section and rename the others. A record over 300 pages goes in volumes of 200 pages: set that volume size, and each volume starts again at page 1. Links between documents are not allowed, so each volume’s index links only to its own documents. Check the Guidelines and any orders in your matter.",
			new BundleOptions
			{
				Title = "Record",
				CoverStyle = CoverStyle.Traditional,
				RomanFrontPages = true, RestartEachVolume = true, LinkOtherVolumes = false,
				SectionDividerLabel = "PART",
				Position = NumberPosition.TopCentre,
				Paper = GeneratedPaper.Letter,
				MaximumMegabytesPerVolume = 75,
				MakeSearchable = true,
			},
			"Part I – Formal judgments and reasons of lower courts", "Part II – Pleadings, orders",
			"Part III – Evidence", "Part IV – Exhibits"),
		T(Canada, "Federal", "Federal Court", CanadaFederalCourtRecord,
			"Federal Courts Rules r 309(2); Consolidated General Practice Guidelines para 19",
			"https://www-u.fct-cf.gc.ca/Content/assets/pdf/base/2025-06-20__Amended-Consolidated-General-Practice-Guidelines.pdf", "Guidelines of 20 June 2025",
			"An applicant’s record in the order rule 309(2) sets, with a tab before each document and a table of contents giving each one’s date. Every page is numbered from the first page of the PDF, so the stamped numbers match the PDF’s as para 19(d) asks, and every document is bookmarked; files are kept to 200 MB. Add bookmarks for highlighted passages and the proof of service yourself, and adapt the sections for a respondent’s record under rule 310(2). Check the Federal Courts Rules, the Guidelines and any orders in your matter.",
			new BundleOptions
			{
				Title = "Applicant’s Record",
				SectionDividers = false, TabDividers = true,
				NumberFrom = NumberFrom.Everything,
				Paper = GeneratedPaper.Letter,
				MaximumMegabytesPerVolume = 200,
				MakeSearchable = true,
			},
			"Notice of application", "Order under review and reasons", "Supporting affidavits and documentary exhibits",
			"Transcripts of cross-examination on affidavits", "Certified tribunal record material",
			"Transcript of oral evidence before the tribunal", "Description of physical exhibits", "Memorandum of fact and law"),
		T(Canada, "Federal", "Federal Court of Appeal", CanadaFcaAppealBook,
			"Federal Courts Rules rr 343–345; FCA Consolidated Practice Direction paras 8–10",
			"https://www.fca-caf.ca/en/pages/how-to-proceed-in-the-court/consolidated-practice-direction", "9 July 2026",
			"An appeal book in the order rule 344(1) sets, on pages numbered one after another with a tab before each document. The stamped numbers match the PDF page numbers, so a reference to one is a reference to both, and every document is bookmarked; files are kept under 100 MB. Supply the agreement or order on contents and the Form 344 certificate yourself, and don’t link between separate documents. Check the Federal Courts Rules, the Practice Direction and any orders in your matter.",
			new BundleOptions
			{
				Title = "Appeal Book",
				SectionDividers = false, TabDividers = true,
				NumberFrom = NumberFrom.Everything,
				Paper = GeneratedPaper.Letter,
				MaximumMegabytesPerVolume = 100, LinkOtherVolumes = false,
				MakeSearchable = true,
			},
			"Notice of appeal and any notice of cross-appeal", "Order appealed from and reasons",
			"Originating document and pleadings", "Documents, exhibits and transcripts agreed or ordered",
			"Orders on the conduct of the appeal", "Other relevant documents",
			"Agreement or order on contents of appeal book", "Certificate of completeness (Form 344)"),
		T(Canada, "Ontario", "Court of Appeal for Ontario", OntarioAppealBook,
			"Rules of Civil Procedure r 61.10; Court of Appeal General Practice Direction",
			"https://www.ontariocourts.ca/coa/how-to-proceed-court/general/", "Revised 11 June 2026",
			"An appeal book and compendium in the rule 61.10 order, with numbered tabs, consecutive page numbers, a bookmark for each document and an index linked to each. Files are split at 500 pages, the Court’s limit for one file, and each volume’s index links only to its own documents, as links between filed materials are not allowed. Supply the Form 61H certificate, and name the files as Appendix B of the direction shows. Check the Rules of Civil Procedure, the Court’s practice directions and any orders in your matter.",
			new BundleOptions
			{
				Title = "Appeal Book and Compendium",
				CoverStyle = CoverStyle.Traditional,
				SectionDividers = false, TabDividers = true,
				Paper = GeneratedPaper.Letter,
				MaximumPagesPerVolume = 500, LinkOtherVolumes = false,
				MakeSearchable = true,
			},
			"Notice of appeal", "Order or decision appealed from", "Reasons", "Earlier order and reasons",
			"Pleadings or originating document", "Transcript excerpts referred to in factum",
			"Exhibits referred to in factum", "Other documents referred to in factum",
			"Certificates or agreements respecting evidence", "Orders on conduct of the appeal", "Certificate (Form 61H)"),
		T(Canada, "Ontario", "Court of Appeal for Ontario", OntarioExhibitBook,
			"Rules of Civil Procedure r 61.10.1; Court of Appeal Civil Practice Direction s 11.6",
			"https://www.ontariocourts.ca/coa/how-to-proceed-court/practice-directions-guidelines/practice-direction-civil/", "Civil Practice Direction amended 9 April 2026",
			"An exhibit book with numbered tabs, consecutive page numbers, a bookmark for each document and a linked index with a column for each exhibit’s number or letter. Arrange the exhibits by date, or in groups and then by date, rather than by exhibit number. Files are split at 500 pages. Check the Rules of Civil Procedure, the Court’s practice directions and any orders in your matter.",
			new BundleOptions
			{
				Title = "Exhibit Book",
				CoverStyle = CoverStyle.Traditional,
				SectionDividers = false, TabDividers = true,
				Paper = GeneratedPaper.Letter,
				MaximumPagesPerVolume = 500, LinkOtherVolumes = false,
				CustomColumns = [new CustomColumn("exhibit", "EXHIBIT NO.")],
				MakeSearchable = true,
			}),
		T(Canada, "Ontario", "Ontario Superior Court of Justice", OntarioMotionRecord,
			"Consolidated Civil Provincial Practice Direction paras 7–9, 28–33; Case Center guide",
			"https://www.ontariocourts.ca/scj/guides-and-service-resources/case-center/how-to-organize-upload-documents/", "Practice Direction updated 17 March 2026",
			"A motion or application record with a tab before each document, page numbers at the top centre (Case Center stamps its own at the top right and bottom right), volumes of no more than 500 pages and a bookmark for each document, so Import Bookmarks brings them into Case Center. Add the contents the rules require, name each file under the naming protocol, and upload exhibits as separate documents where the direction asks. Check the Practice Direction (or the Toronto Region’s) and any orders in your matter.",
			new BundleOptions
			{
				Title = "Motion Record",
				CoverStyle = CoverStyle.Traditional,
				SectionDividers = false, TabDividers = true,
				Position = NumberPosition.TopCentre,
				Paper = GeneratedPaper.Letter,
				MaximumPagesPerVolume = 500,
				MakeSearchable = true,
			}),
		T(Canada, "British Columbia", "Court of Appeal for British Columbia", BcAppealBook,
			"E-filing completion instructions: appeal book (civil rule 26)",
			"https://www.bccourts.ca/Court_of_Appeal/practice_and_procedure/completion_instructions/books/e_completion_instructions_appeal_book.pdf", "Updated 20 December 2023",
			"An appeal book numbered at the top centre from the first document, with page labels so a search for a page finds the stamped one, a bookmark for each document and an index column for exhibit numbers. Files over 200 MB are split, each volume repeating the cover and table of contents, with the numbering carrying on. Put the evidence in trial or filing order, and put any sealing order or publication ban on the cover. Check the completion instructions and any orders in your matter.",
			new BundleOptions
			{
				Title = "Appeal Book",
				SectionDividers = false,
				Position = NumberPosition.TopCentre,
				Paper = GeneratedPaper.Letter,
				MaximumMegabytesPerVolume = 200,
				CustomColumns = [new CustomColumn("exhibit", "EXHIBIT NO.")],
				MakeSearchable = true,
			}),
		T(Canada, "British Columbia", "Court of Appeal for British Columbia", BcAppealRecord,
			"E-filing completion instruction: appeal record (rule 23)",
			"https://www.bccourts.ca/Court_of_Appeal/practice_and_procedure/completion_instructions/books/e_completion_Instructions_appeal_record.pdf", "Updated 18 July 2022",
			"An appeal record in Parts 1 to 5, numbered at the top centre from the first document with page labels to match, and files over 100 MB split. If the entered order is not ready, put in a placeholder page and say in the index that it will follow. For the three paper copies, set volumes of 500 pages and printing on both sides. Check the completion instruction and any orders in your matter.",
			new BundleOptions
			{
				Title = "Appeal Record",
				SectionDividerLabel = "PART",
				Position = NumberPosition.TopCentre,
				Paper = GeneratedPaper.Letter,
				MaximumMegabytesPerVolume = 100,
				MakeSearchable = true,
			},
			"Part 1 – Initiating Documents", "Part 2 – Order Under Appeal", "Part 3 – Reasons for Judgment or Decision",
			"Part 4 – Notice of Appeal or Leave", "Part 5 – Constitutional Question Act Notice"),
		T(Canada, "British Columbia", "Court of Appeal for British Columbia", BcAuthorities,
			"E-filing completion instructions: book of authorities (civil rule 27)",
			"https://www.bccourts.ca/Court_of_Appeal/practice_and_procedure/completion_instructions/books/e_completion_instructions_book_of_authorities.pdf", "3 May 2023",
			"A book of authorities with a tab before each complete authority, page numbers at the top centre from the first authority with page labels to match, and files over 200 MB split. Include only authorities cited in your factum, in full, without highlighting; call it Joint Book of Authorities for a joint book. Check the completion instructions and any orders in your matter.",
			new BundleOptions
			{
				Title = "Book of Authorities",
				SectionDividers = false, TabDividers = true,
				IndexColumns = IndexColumns.Tab | IndexColumns.Page,
				Position = NumberPosition.TopCentre,
				Paper = GeneratedPaper.Letter,
				MaximumMegabytesPerVolume = 200,
				MakeSearchable = true,
			}),
		T(Canada, "Alberta", "Court of Appeal of Alberta", AlbertaExtracts,
			"Practice Direction: Electronic Filing ss 10–13; Alberta Rules of Court rr 14.27–14.29",
			"https://cams.albertacourts.ca/public-portal/files/practiceDirection.pdf", "Effective 31 August 2020",
			"Extracts of key evidence with the front page as page 1, so the numbers match the PDF’s page counter, a tab before each item, a table of contents in each volume and files kept under 100 MB. Use Form AP-5 (civil) or CRA-K (criminal) as the cover, include only what is needed to decide the appeal, and file restricted material as separate extracts. Check the Practice Direction, the Alberta Rules of Court and any orders in your matter.",
			new BundleOptions
			{
				Title = "Extracts of Key Evidence",
				SectionDividers = false, TabDividers = true,
				NumberFrom = NumberFrom.Everything,
				Paper = GeneratedPaper.Letter,
				MaximumMegabytesPerVolume = 99,
				MakeSearchable = true,
			}),
		T(UnitedStates, "Federal", "United States Courts of Appeals", UsFrapAppendix,
			"Federal Rules of Appellate Procedure, Rule 30",
			"https://www.law.cornell.edu/rules/frap/rule_30", "Read October 2026",
			"A Letter-size appendix with a cover, a table of contents giving the page where each part begins, the relevant docket entries first and the rest of the record in date order, numbered continuously. Choose the contents yourself; in a deferred appendix the record’s own page numbers must show in brackets on your documents. Where your circuit has its own rules, use its template. Check FRAP 30, your circuit’s rule 30 and any orders in your case.",
			new BundleOptions
			{
				Title = "Appendix",
				Paper = GeneratedPaper.Letter,
				SectionDividers = false,
				IndexLabels = new IndexLabels { Heading = "TABLE OF CONTENTS" },
				IndexColumns = IndexColumns.Date | IndexColumns.Page,
			},
			"Relevant docket entries", "Record materials"),
		T(UnitedStates, "Fourth Circuit", "United States Court of Appeals for the Fourth Circuit", UsFourthCircuit,
			"4th Cir. Local Rule 30(b); Appellate Procedure Guide, brief and appendix requirements",
			"https://www.ca4.uscourts.gov/AppellateProcedureGuide/Briefing/briefapxreq.html", "March 2026",
			"A joint appendix on Letter paper, numbered JA1, JA2 … across every volume at the foot in 14 point, in volumes of no more than 700 pages, each with its own table of contents. Volume 1 must hold the decisions appealed, in date order. List each witness with the page where their testimony starts, and each exhibit by number and description. Check Local Rule 30, the Appellate Procedure Guide and any orders in your case.",
			new BundleOptions
			{
				Title = "Joint Appendix",
				Paper = GeneratedPaper.Letter,
				NumberPrefix = "JA",
				Position = NumberPosition.BottomCentre,
				NumberSize = 14,
				SectionDividers = false,
				MaximumPagesPerVolume = 700,
				IndexLabels = new IndexLabels { Heading = "TABLE OF CONTENTS", Page = "JA PAGE" },
				IndexColumns = IndexColumns.Date | IndexColumns.Page,
				MakeSearchable = true,
			},
			"Decisions under review", "Docket entries", "Pleadings and other record materials", "Transcripts", "Exhibits"),
		T(UnitedStates, "Fifth Circuit", "United States Court of Appeals for the Fifth Circuit", UsFifthCircuit,
			"5th Cir. R. 30.1; checklist for preparation of briefs and record excerpts",
			"https://www.ca5.uscourts.gov/docs/69a9f163-02f8-4abc-9e3d-0d5f1ff0e83c/brchecklist.pdf", "Revised September 2024",
			"Record excerpts as one PDF whose first page is the table of contents, with a tab page before each item matching it and a column for each item’s ROA citation. Pages are not stamped, so the record’s own ROA numbers stay clear. In order: the docket sheet, notice of appeal, indictment (criminal cases), verdict, the judgment or order appealed, other rulings under review, the magistrate judge’s report and the certificate of service; optional contents are limited to 40 pages. Check 5th Cir. R. 30.1 and any orders in your case.",
			new BundleOptions
			{
				Title = "Record Excerpts",
				Paper = GeneratedPaper.Letter,
				Cover = false, SectionDividers = false, TabDividers = true,
				NumberPages = false, PageLabels = false,
				IndexLabels = new IndexLabels { Heading = "TABLE OF CONTENTS" },
				IndexColumns = IndexColumns.Tab,
				CustomColumns = [new CustomColumn("roa", "ROA CITATION")],
			}),
		T(UnitedStates, "Ninth Circuit", "United States Court of Appeals for the Ninth Circuit", UsNinthCircuit,
			"9th Cir. R. 30-1; the Clerk’s excerpts of record guidance",
			"https://www.ca9.uscourts.gov/filing/excerpts/", "Circuit Rules in effect 1 December 2025",
			"Excerpts of record on Letter paper. The caption page is page 1 and the numbers run on through every volume in 14 point at the bottom right, matching the PDF, in volumes of no more than 300 pages. The index gives each document’s district court docket number (as its document ID), date filed and ER page. Volume 1 holds only the decisions under review; the rest runs in reverse date order, ending with the notice of appeal and the docket sheet, and sealed material goes in a separate last volume. A set of more than one volume needs its own unnumbered index volume. Check 9th Cir. R. 30-1 and any orders in your case.",
			new BundleOptions
			{
				Title = "Excerpts of Record",
				Paper = GeneratedPaper.Letter,
				NumberFrom = NumberFrom.Everything,
				NumberSize = 14,
				SectionDividers = false,
				MaximumPagesPerVolume = 300,
				IndexInEveryVolume = false,
				IndexLabels = new IndexLabels { Heading = "INDEX", DocumentId = "DKT NO.", Date = "DATE FILED", Page = "ER PAGE" },
				IndexColumns = IndexColumns.DocumentId | IndexColumns.Date | IndexColumns.Page,
				MakeSearchable = true,
			},
			"Decisions under review", "Other record materials", "Transcripts and exhibits", "Notice of appeal and docket sheet"),
		T(UnitedStates, "Federal Circuit", "United States Court of Appeals for the Federal Circuit", UsFederalCircuit,
			"Fed. Cir. R. 30; the Clerk’s Office list of common filing errors",
			"https://www.cafc.uscourts.gov/wp-content/uploads/RulesProceduresAndForms/FilingResources/CommonFilingErrors.pdf", "March 2026",
			"An appendix on Letter paper numbered Appx1, Appx2 … at the bottom centre, with no space or full stop. The judgment or decision under review and its opinion come first, so they take the first numbers, and the table of contents gives each document’s first page and its designation below (as its document ID). Include the whole docket sheet or certified list and any patents at issue. A supplemental appendix uses SAppx. Check Fed. Cir. R. 30 and 25.1 and any orders in your case.",
			new BundleOptions
			{
				Title = "Appendix",
				Paper = GeneratedPaper.Letter,
				NumberPrefix = "Appx",
				Position = NumberPosition.BottomCentre,
				NumberSize = 14,
				SectionDividers = false,
				IndexLabels = new IndexLabels { Heading = "TABLE OF CONTENTS", DocumentId = "DKT NO.", Page = "APPX PAGE" },
				IndexColumns = IndexColumns.DocumentId | IndexColumns.Date | IndexColumns.Page,
			},
			"Judgment, order or decision under review and opinion", "Docket sheet or certified list",
			"Patents at issue", "Other record materials"),
		T(UnitedStates, "California", "California Courts of Appeal", UsCalifornia,
			"California Rules of Court, rules 8.74, 8.124 and 8.144",
			"https://www.courts.ca.gov/cms/rules/index/eight/rule8_74", "Rule 8.74 amended 1 July 2026",
			"A searchable appendix on Letter paper. The cover is page 1 and numbering runs through the index, the documents and every later file, so the PDF’s page counter matches the printed numbers. Documents go in date order with a chronological index of filing dates, and each is bookmarked; a new file starts before 100 MB, with the index in the first. Title the cover Appellant’s, Joint or Respondent’s Appendix, leave out reporter’s transcripts, and add the alphabetical index the rule also asks for. Check rules 8.74, 8.124 and 8.144 and any orders in your case.",
			new BundleOptions
			{
				Title = "Appellant’s Appendix",
				Paper = GeneratedPaper.Letter,
				NumberFrom = NumberFrom.Everything,
				SectionDividers = false,
				MaximumMegabytesPerVolume = 100,
				IndexInEveryVolume = false,
				IndexLabels = new IndexLabels { Heading = "CHRONOLOGICAL INDEX", Date = "DATE FILED" },
				IndexColumns = IndexColumns.Date | IndexColumns.Page,
				MakeSearchable = true,
			}),
		T(UnitedStates, "New York", "Supreme Court of the State of New York, Appellate Division", UsNewYork,
			"22 NYCRR 1250.7; 22 NYCRR Part 1245 (technical requirements)",
			"https://www.law.cornell.edu/regulations/new-york/22-NYCRR-1250.7", "Part 1250 in effect 1 September 2018",
			"A reproduced record on appeal (or appendix) on Letter paper with a cover, a table of contents describing each document, consecutive page numbers, linked bookmarks, searchable text and files of no more than 100 MB. Add the CPLR 5531 statement, which belongs before the table of contents, and list each witness with the pages where each examination begins and each exhibit with where it appears and was admitted. End with the settlement or certification 1250.7 requires. Check 22 NYCRR 1250.7, Part 1245 and any orders in your case.",
			new BundleOptions
			{
				Title = "Record on Appeal",
				Paper = GeneratedPaper.Letter,
				SectionDividers = false,
				MaximumMegabytesPerVolume = 100,
				IndexLabels = new IndexLabels { Heading = "TABLE OF CONTENTS" },
				IndexColumns = IndexColumns.Date | IndexColumns.Page,
				MakeSearchable = true,
			},
			"Notice of appeal and order or judgment appealed from", "Decision", "Pleadings and judgment roll",
			"Transcript", "Exhibits", "Settlement and certification"),
		T(UnitedStates, "Texas", "Texas Courts of Appeals", UsTexas,
			"Texas Rules of Appellate Procedure 9.4 and 38.1(k)",
			"https://txcourts.gov/media/1459705/249096.pdf", "Amendments in effect 1 December 2024",
			"An indexed and tabbed appendix on Letter paper, searchable, with a bookmark for each item. Unless they are voluminous, include the judgment or order appealed, the jury charge and verdict or the findings and conclusions, the text of any rule or statute relied on, and any contract or document central to the appeal. An electronic appendix goes in the same file as the brief unless that would be too large to file, so join them before filing. Check TRAP 9.4 and 38.1(k) and any orders in your case.",
			new BundleOptions
			{
				Title = "Appendix",
				Paper = GeneratedPaper.Letter,
				SectionDividers = false, TabDividers = true,
				IndexLabels = new IndexLabels { Heading = "INDEX TO APPENDIX" },
				IndexColumns = IndexColumns.Tab | IndexColumns.Page,
				MakeSearchable = true,
			}),
		T(NewZealand, "", "High Court of New Zealand", NzCommonBundle,
			"Senior Courts Civil Electronic Document Protocol 2019; High Court Practice Note 2019/1; High Court Rules r 9.4",
			"https://www.courtsofnz.govt.nz/assets/6-Going-to-Court/practice-directions/practice-notes/all-benches/Senior-Courts-Civil-Electronic-Document-Protocol-2019.pdf", "Amended 16 September 2021",
			"The common bundle with pages numbered 301.0001 onwards, an index of tab, date, description and document number with a column for the party each document came from, searchable pages, and each document also saved as its own PDF named by its first page’s number (such as 301.0158.pdf), linked from the index, with the index in Word too. Pleadings (101) and evidence (201) are built separately with their own prefix. Each volume of 250 pages starts a new series (302.0251), so build each as its own bundle with the next prefix and first number. Check the Protocol, the practice note and any orders in your matter.",
			new BundleOptions
			{
				Title = "Common Bundle",
				NumberPrefix = "301", NumberSeparator = ".", NumberDigits = 4,
				SectionDividers = false,
				IndexLabels = new IndexLabels { Page = "DOCUMENT NUMBER" },
				CustomColumns = [new CustomColumn("custody", "PARTY FROM WHOSE CUSTODY PRODUCED")],
				SaveSeparately = SeparateParts.Documents | SeparateParts.Index, LinkSeparateFiles = true,
				SeparateByFirstPage = true,
				IndexFiles = IndexFiles.Word,
				MakeSearchable = true,
			}),
		T(NewZealand, "", "Court of Appeal of New Zealand", NzCaseOnAppeal,
			"Court of Appeal (Civil) Rules 2005 r 40; Electronic Document Practice Note 2019; Senior Courts Civil Electronic Document Protocol 2019",
			"https://www.courtsofnz.govt.nz/going-to-court/practice-directions/practice-notes/court-of-appeal/electronic-document-practice-note-2019", "In force 1 October 2019",
			"A case on appeal with a cover and full table of contents, pages numbered in the Protocol’s series form (from 301.0001 for the exhibits series), searchable pages and each document saved as its own PDF named by its first page’s number and linked from the index. Build the appeal documents (05), pleadings (101) and evidence (201) as separate runs with those prefixes, take any trial numbering off first, and keep volumes to 250 pages, each a new series. It suits Supreme Court cases on appeal too. Check rule 40, the practice note, the Protocol and any orders in your matter.",
			new BundleOptions
			{
				Title = "Case on Appeal",
				NumberPrefix = "301", NumberSeparator = ".", NumberDigits = 4,
				SectionDividers = false,
				IndexLabels = new IndexLabels { Page = "DOCUMENT NUMBER" },
				SaveSeparately = SeparateParts.Documents | SeparateParts.Index, LinkSeparateFiles = true,
				SeparateByFirstPage = true,
				IndexFiles = IndexFiles.Word,
				MakeSearchable = true,
			}),
		T(NewZealand, "", "Senior Courts of New Zealand", NzAuthorities,
			"Senior Courts Civil Electronic Document Protocol 2019 para 11 and Schedule 4; Court of Appeal (Civil) Rules 2005 r 42",
			"https://www.courtsofnz.govt.nz/assets/6-Going-to-Court/practice-directions/practice-notes/all-benches/Senior-Courts-Civil-Electronic-Document-Protocol-2019.pdf", "Amended 16 September 2021",
			"A bundle of authorities with an index, each authority also saved as its own PDF named by its document ID (give each the short name, such as Brown v Wilson) and linked from the index, with the index in Word too. Add them in the index’s order, usually alphabetical, each only once, from official reports where they exist, and put the files in a folder named Authorities with paths under 150 characters. Check the Protocol, rule 42 and any orders in your matter.",
			new BundleOptions
			{
				Title = "Bundle of Authorities",
				SectionDividers = false,
				IndexLabels = new IndexLabels { Heading = "AUTHORITIES INDEX" },
				IndexColumns = IndexColumns.Tab | IndexColumns.Page,
				SaveSeparately = SeparateParts.Documents | SeparateParts.Index, LinkSeparateFiles = true,
				SeparateByDocumentId = true,
				IndexFiles = IndexFiles.Word,
				MakeSearchable = true,
			}),
		T(Singapore, "", "General Division of the High Court", SgBundleOfDocuments,
			"Supreme Court Practice Directions 2021 para 102",
			"https://epd2021-supremecourt.judiciary.gov.sg/part-11-conduct-of-court-proceedings", "Read October 2026",
			"A bundle of documents with every page, the cover and index included, numbered at the top right so the printed numbers match the PDF’s, an index with Form B18’s columns (number, description, original or copy, page and scope of agreement), a bookmark for each entry named as in the index, and sections for documents whose authenticity is and is not disputed. Arrange documents in date or another logical order, for an agreed bundle state the scope of the agreement, and say who disputes each document’s authenticity. If you set volumes, each starts again at page 1 and has its own index, as the directions ask. Check the Practice Directions (Part 11) and any orders in your matter.",
			new BundleOptions
			{
				Title = "Bundle of Documents",
				Position = NumberPosition.TopRight,
				NumberFrom = NumberFrom.Everything,
				RestartEachVolume = true,
				BookmarkTitles = BookmarkTitles.TitleOnly,
				IndexLabels = new IndexLabels { Heading = "INDEX TO BUNDLE OF DOCUMENTS", Tab = "NO." },
				IndexColumns = IndexColumns.Tab | IndexColumns.Page,
				CustomColumns =
				[
					new CustomColumn("original", "ORIGINAL / COPY"),
					new CustomColumn("scope", "SCOPE OF AGREEMENT"),
				],
			},
			"Documents whose authenticity is not in dispute", "Documents whose authenticity is in dispute"),
		T(Singapore, "", "Supreme Court of Singapore", SgAuthorities,
			"Supreme Court Practice Directions 2021 para 101",
			"https://epd2021-supremecourt.judiciary.gov.sg/part-11-conduct-of-court-proceedings", "Read October 2026",
			"A bundle of authorities with the table of contents straight after the cover, numbered items, a Relevance column and sections in the required order: statutes, subsidiary legislation, cases, secondary materials. Every page, the cover, contents and separators included, is numbered at the top right to match the PDF, with a bookmark for each authority. Sort each section alphabetically (secondary materials by author) and keep each relevance statement to three sentences. Check para 101 and any orders in your matter.",
			new BundleOptions
			{
				Title = "Bundle of Authorities",
				Position = NumberPosition.TopRight,
				NumberFrom = NumberFrom.Everything,
				BookmarkTitles = BookmarkTitles.TitleOnly,
				IndexLabels = new IndexLabels { Heading = "TABLE OF CONTENTS", Tab = "NO." },
				IndexColumns = IndexColumns.Tab | IndexColumns.Page,
				CustomColumns = [new CustomColumn("relevance", "RELEVANCE")],
			},
			"Statutes", "Subsidiary legislation", "Cases", "Secondary materials"),
		T(Singapore, "", "Court of Appeal and Appellate Division of the High Court", SgRecordOfAppeal,
			"Supreme Court Practice Directions 2021 paras 120–122",
			"https://epd2021-supremecourt.judiciary.gov.sg/part-14-proceedings-before-the-appellate-division-the-court-of-appeal-the-court-of-3-supreme-court-j", "Read October 2026",
			"One volume of the record of appeal, every page numbered at the top right to match the PDF, with a numbered table of contents and a bookmark for each entry. Build each volume as its own bundle, since each starts at page 1: I judgment and order; II notice of appeal, security and pleadings; III affidavits and transcripts; IV exhibits not attached to affidavits; V agreed bundle. A volume over 300 pages is split into parts (Volume III Part A …), and the master table goes at the start of Volume I. Check Part 14 and any orders in your matter.",
			new BundleOptions
			{
				Title = "Record of Appeal",
				Position = NumberPosition.TopRight,
				NumberFrom = NumberFrom.Everything,
				SectionDividers = false,
				IndexColumns = IndexColumns.Tab | IndexColumns.Page,
			}),
		T(Singapore, "", "Court of Appeal and Appellate Division of the High Court", SgCoreBundle,
			"Supreme Court Practice Directions 2021 paras 119 and 121",
			"https://epd2021-supremecourt.judiciary.gov.sg/part-14-proceedings-before-the-appellate-division-the-court-of-appeal-the-court-of-3-supreme-court-j", "Read October 2026",
			"A core bundle volume, every page numbered at the top right from the cover to match the PDF, with a contents page. Build Volume A (judgment or grounds and the extracted order) and Volume B (the other documents) separately, each from page 1. Describe each document specifically, and keep to 55 pages without the judgment and order (35 for a respondent, 25 for a second core bundle), cover and contents included. Every document cited in submissions must be in a core bundle. Check Part 14 and any orders in your matter.",
			new BundleOptions
			{
				Title = "Appellant’s Core Bundle",
				Position = NumberPosition.TopRight,
				NumberFrom = NumberFrom.Everything,
				SectionDividers = false,
				IndexColumns = IndexColumns.Tab | IndexColumns.Page,
			}),
		T(Singapore, "", "State Courts of Singapore", SgStateCourts,
			"State Courts Practice Directions 2021 paras 72–73",
			"https://epd2021-statecourts.judiciary.gov.sg/part-ix-documents-and-authorities-for-use-in-court", "Read October 2026",
			"A bundle of documents numbered at the top right on every page, the cover, index and separators included, so the printed numbers match the PDF’s, with an Original / Copy column, a bookmark for each entry and sections for documents whose authenticity is and is not disputed. For an agreed bundle state the scope of the agreement on the index. If you set volumes, each starts again at page 1. Check Part IX and any orders in your matter.",
			new BundleOptions
			{
				Title = "Bundle of Documents",
				Position = NumberPosition.TopRight,
				NumberFrom = NumberFrom.Everything,
				RestartEachVolume = true,
				CustomColumns = [new CustomColumn("original", "ORIGINAL / COPY")],
			},
			"Documents whose authenticity is not in dispute", "Documents whose authenticity is in dispute"),
		T(HongKong, "", "Court of Appeal of the High Court", HkAppealBundle,
			"Practice Direction 4.1; General Guidelines for Preparing Electronic Bundles in PDF",
			"https://www.judiciary.hk/en/court_services_facilities/ebpdf.html", "Read October 2026",
			"An appeal bundle numbered one after another at the bottom right from the first document, an APPEAL BUNDLE INDEX of item number, date, description and page in five lettered sections, searchable pages and a bookmark for each entry; files stay under 10,000 pages and 1 GB. Name the files as the guidelines show (such as AB.CACV1-2021.pdf). Over 500 pages you also need a core bundle of the judgment, notice of appeal, order and any respondent’s notice. The guidelines’ 0-1, 0-2 labels for index pages are not set. Check PD 4.1, the guidelines and any orders in your matter.",
			new BundleOptions
			{
				Title = "Appeal Bundle",
				IndexLabels = new IndexLabels { Heading = "APPEAL BUNDLE INDEX", Tab = "ITEM NO.", Page = "PAGE NO." },
				MaximumPagesPerVolume = 10000, MaximumMegabytesPerVolume = 1000,
				MakeSearchable = true,
			},
			"Documents filed in this appeal", "Judgments and order in the court below",
			"Pleadings in the court below", "Evidence at the trial or proceedings below",
			"Documents in evidence at the trial or proceedings below"),
		T(HongKong, "", "Court of First Instance (Commercial List)", HkCommercialBundle,
			"Practice Direction SL1.3, Use of e-bundles in the Commercial Court; General Guidelines for Preparing Electronic Bundles in PDF",
			"https://www.judiciary.hk/en/court_services_facilities/ebpdf.html", "PD in force 11 May 2022",
			"An e-bundle with its own linked index, page numbers at the top right that match the paper bundle, searchable pages and a bookmark for each document, in files under 10,000 pages and 1 GB, with the index also saved as a file of its own. Once the bundles are in use, add new documents as additional files rather than rebuilding. Link your submissions and lists of authorities yourself. Check PD SL1.3, the guidelines and any orders in your matter.",
			new BundleOptions
			{
				Title = "Trial Bundle",
				Position = NumberPosition.TopRight,
				MaximumPagesPerVolume = 10000, MaximumMegabytesPerVolume = 1000,
				SaveSeparately = SeparateParts.Index,
				MakeSearchable = true,
			},
			"Pleadings and court documents",
			"Witness statements and expert reports", "Documents"),
	];
}
