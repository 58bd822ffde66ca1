namespace Rebex.TerminalEmulation.Core
{
	/// <summary>
	/// Interface from the terminal console to the terminal parser.
	/// </summary>
	/// <remarks>
	/// All screen manipulations are placed into this interface. It does not provide any methods for 
	/// setting parser mode, states, or using the socket communication. These are done by the 
	/// <see cref="IScreenHandler"/> interface's consumer.
	/// </remarks>
	internal interface IScreenHandler
	{
		/// <summary>
		/// Gets or sets the screen column of the cursor position. This is zereo-based array.
		/// </summary>
		int CursorColumn { get; set; }


		/// <summary>
		/// Gets or sets the screen row of the cursor position. This is zereo-based array.
		/// </summary>
		int CursorRow { get; set; }


		/// <summary>
		/// The current text underline.
		/// </summary>
		Rebex.TerminalEmulation.ConsoleUnderline Underline { get; set; }


		/// <summary>
		/// The current text intensity.
		/// </summary>
		TextIntensity Intensity { get; set; }


		/// <summary>
		/// The current text blink property.
		/// </summary>
		TextBlinkMode Blinking { get; set; }

		
		/// <summary>
		/// Gets the screen column size. This is not decrement by 1!
		/// </summary>
		int Columns { get; }


		/// <summary>
		/// Gets the screen row size. This is not decrement by 1!
		/// </summary>
		int Rows { get; }


		/// <summary>
		/// Gets the first screen column of the scrolling region. This is zereo-based value.
		/// </summary>
		int ScrollRegionLeft { get; }


		/// <summary>
		/// Gets the last screen column of the scrolling region. This is zereo-based value.
		/// </summary>
		int ScrollRegionRight { get; }


		/// <summary>
		/// Gets the first screen row of the scrolling region. This is zereo-based value.
		/// </summary>
		int ScrollRegionTop { get; }
		
		
		/// <summary>
		/// Gets the last screen row of the scrolling region. This is zereo-based value.
		///</summary>
		int ScrollRegionBottom { get; }


		/// <summary>
		/// Gets the maximum history size.
		/// </summary>
		int MaxHistoryLength { get; }

        /// <summary>
        /// Gets or sets a value indicating whether UTF-8 or 8-bit encoding is used.
        /// </summary>
        bool IsUtf8 { get; set; }

        /// <summary>
        /// Gets a value indicating whether Light color is used for screen cells.
        /// </summary>
        bool IsLightColor { get; set; }

		/// <summary>
		/// Moves the screen cursor to the specified position. The absolute is calculated from <see cref="IScreenHandler.Columns"/> and <see cref="IScreenHandler.Rows"/>.
		/// </summary>
		/// <param name="width">The screen column index zero-based.</param>
		/// <param name="height">The screen row index zero-based.</param>
		void MoveCursor(int width, int height);

		/// <summary>
		/// Moves the screen cursor to the specified position within a scrolling region. The absolute is calculated from <see cref="Columns"/> and <see cref="Rows"/>.
		/// </summary>
		/// <param name="column">The screen column index zero-based.</param>
		/// <param name="row">The screen row index zero-based.</param>
		void MoveCursorInRegion( int column, int row );

		/// <summary>
		/// Print the specified text to the current cursor position. This should move the cursor behind the printed text by some way.
		/// </summary>
		/// <param name="text">The text being printed. .</param>
		void Print(string text);

		/// <summary>
		/// Scrolls the current scrolling region by a specified number of lines. The method must handle the normal and negative values of the <paramref name="linesDown" /> parameter.
		/// Doesn't move the cursor. The history and backup of scrolled out lines.
		/// </summary>
		/// <param name="top">The top of the scrolling region.</param>
		/// <param name="bottom">The bottom of the scrolling region.</param>
		/// <param name="linesDown">The number of lines to move the region by. If negative, region must be shifted upwards by that amount.</param>
		/// <param name="visualBell">If true, the screen must be made to appear with inverted colors for a short period to notify the user for some event.</param>
		void Scroll( int top, int bottom, int linesDown, int visualBell );

		/// <summary>
		/// Fils a screen rectangle between two three rows with a copy of another rectangle. Doesn't move the cursor. The history and backup of scrolled out lines.
		/// </summary>
		/// <param name="topBefore">The upper row of the area to be overwritten on.</param>
		/// <param name="left">Leftmost column of the area to be overwritten.</param>
		/// <param name="bottomAfter">Bottom row of the area to be overwritten on.</param>
		/// <param name="right">Rightmost column of the area to be overwritten.</param>
		/// <param name="topBaseDelta">The start of the source area is <paramref name="topBefore" /> or more, depending on this parameter.</param>
		/// <param name="scroll">Does scrolling.</param>
		void CopyArea( int topBefore, int left, int bottomAfter, int right, int topBaseDelta = 0, int scroll = 0 );

		/// <summary>
		/// Set new screen column size. There the new size must not be set to the later-allocated FrontBufdfer. Does not need to clear the screen or adjust the width of the maximum size (it is fixed).
		/// </summary>
		/// <param name="set132Columns">If true, the new size will be 132 columns. If false, 80.</param>
		void SetColumnMode( bool set132Columns );


		/// <summary>
		/// Set new mode for the screen buffer.
		/// </summary>
		/// <param name="buffer">The screen buffer.</param>
		/// <param name="set">The value of the mode flag.</param>
		void SetBufferMode( ScreenBufferMode buffer, bool set );

		/// <summary>
		/// Sets a new mode for the Back buffer. The back buffer are text attributes given to the text printed by now 
		/// text in the new modes changes, but not-yet-typed text must be formatted by the old modes as before.
		/// </summary>
		/// <param name="autoWrap">The autowrap level.</param>
		void SetAutoWrap( AutoWrapLevel autoWrap );


		/// <summary>
		/// Allocates the back buffer for the screen format attributes for the text to be input. Copies all values from the surrent values to the new array.
		/// </summary>
		void AllocateBackBuffer();


		/// <summary>
		/// Fires the <see cref="Rebex.TerminalEmulation.VirtualTerminal.ActionRequested" /> event using the default event arguments for the given action. 
		/// </summary>
		/// <param name="action">The action to request.</param>
		void RequestAction( Rebex.TerminalEmulation.RequestedAction action );


		/// <summary>
		/// Fires the <see cref="Rebex.TerminalEmulation.VirtualTerminal.ActionRequested" /> event using the given event arguments.
		/// </summary>
		/// <param name="action">The action to request.</param>
		void RequestAction( Rebex.TerminalEmulation.ActionRequestEventArgs action );


		/// <summary>
		/// Sets default foreground and background colors specified by the parameter. If the value is negative, the default foreground/background color is set.
		/// </summary>
		/// <param name="foreground">Foreground color or negative number.</param>
		/// <param name="background">Background color or negative number.</param>
		void SetDefaultColors( int foreground, int background );


		/// <summary>
		/// Sends the remote terminal the current terminal size in characters. The value is used either in response
		/// to a remote query or when a change on the terminal size has been made and remote should be notified becuase of its settings.
		/// </summary>
		/// <param name="isTelnetTerminal">whether is telnet terminal or ssh terminal.</param>
		void SendScreenSize(int isTelnetTerminal);
	}
}
