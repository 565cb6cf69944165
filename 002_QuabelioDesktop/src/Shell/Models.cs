using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows.Input;

using Avalonia.Controls;

using Quabelio.Desktop.Conversion;

namespace Quabelio.Desktop.Shell;

/// <summary>One step mark in the stepper</summary>
[SuppressMessage( "Maintainability", "CA1515", Justification = "XAML-only use" )]
public sealed record StepMark( String Label, Boolean IsDone, Boolean IsCurrent )
	{
	/// <summary>Neither done nor current</summary>
	public Boolean IsAhead => !this.IsDone && !this.IsCurrent;
	}

/// <summary>One label/value row of the document facts</summary>
[SuppressMessage( "Maintainability", "CA1515", Justification = "XAML-only use" )]
public sealed record FactRow( String Label, String Value );

/// <summary>One slot of the purchase code boxes</summary>
[SuppressMessage( "Maintainability", "CA1515", Justification = "XAML-only use" )]
public sealed record CodeCell( String Digit, Boolean IsNext )
	{
	/// <summary>Whether the slot holds a digit</summary>
	public Boolean IsFilled => this.Digit.Length > 0;
	}

/// <summary>One device row on the account licences page, bound as the context of its button overlay</summary>
[SuppressMessage( "Maintainability", "CA1515", Justification = "XAML-only use" )]
[SuppressMessage( "Performance", "CA1812", Justification = "Instantiated by the accounts data template" )]
public sealed class ComputerChoice
	{
	/// <summary>
	/// Held so the free command can call back into the dialog that lists this row; the dialog
	/// updates the licences page in place after the release.
	/// </summary>
	private SignInDialog dialog;

	public ComputerChoice( Engines.Licensing.AccountComputer computer, SignInDialog dialog )
		{
		this.dialog = dialog;
		Computer = computer;
		}

	public Engines.Licensing.AccountComputer Computer { get; }

	/// <summary>Releases this licence, and updates the page in place</summary>
	public ICommand Free
		{
		// A new command object is built on every read, so each binding gets its own instance.
		get => new Act( async () => await this.dialog.FreeAsync( this ) );
		}

	/// <summary>Its name</summary>
	public String Name => this.Computer.Name;

	/// <summary>Its last recorded moment</summary>
	public String Detail
		{
		// Online computers show the last check, or the date added when they have never been
		// checked. Offline ones are licence files and only have the date they were made.
		get
			{
			if( !this.Computer.Offline ) return this.Computer.LastSeen is {} seen ? $"Last checked {Engines.Licensing.Plans.Day( seen )}" : $"Added {Engines.Licensing.Plans.Day( this.Computer.Added )}";
			return $"Licence file, made {Engines.Licensing.Plans.Day( this.Computer.Added )}";
			}
		}
	}
