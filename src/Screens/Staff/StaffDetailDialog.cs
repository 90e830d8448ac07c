/*
 * Builds and shows a modal staff card for one employee: avatar and name header, status pills, an
 * optional email with write and copy buttons, today's shifts, optional monthly plan and fact
 * totals, and invite, block or unblock and remove actions when canManage is true. The action
 * handlers are local async void functions that share the message line, the extra panel, the
 * actions list that SetBusy toggles, and the dialog variable. Each handler awaits a controller
 * call with the session lifetime. Success in block or remove closes the card; an error shows its
 * text and re-enables the buttons.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BrareTec.Staff;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Staff;

/// <summary>
/// Карточка сотрудника и действия с ним. Приглашение отправляет сервер;
/// временный пароль показывается, только если письмо не ушло.
/// </summary>
internal static class StaffDetailDialog
{
	/// <summary>
	/// Both colours are full ARGB values; Msg masks off the alpha byte before passing them on, so
	/// only the RGB part is used.
	/// </summary>
	private const uint OkArgb = 0xFF059669u;
	private const uint DangerArgb = 0xFFDC2626u;

	public static async Task ShowAsync(StaffScreen screen, StaffController c, StaffEmployee employee,
		string roleLabel, bool onShift, IReadOnlyList<StaffShift> todayShifts, StaffPlanFact? planFact, bool canManage)
	{
		var life = screen.Session.Life;
		TimeZoneInfo zone = c.Zone;

		var body = new StackPanel { MinWidth = 440, MaxWidth = 560 };

		// Временный пароль — только ЗДЕСЬ (не в кэше, не в логе), один раз.
		var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
		var extra = new StackPanel();
		// Кнопки действий блокируются на время запроса.
		var actions = new List<Button>();
		// Stays null until the dialog is built near the end of ShowAsync. The handlers declared
		// earlier use dialog?. for that reason. The buttons only become clickable once the dialog
		// is shown, after the assignment.
		StaffSheetDialog? dialog = null;
		// The mask keeps the low 24 bits, so 0xFF059669 becomes 0x059669, and Ux.Rgb gets that
		// with opacity 1.
		void Msg(string text, uint argb = OkArgb) { message.Text = text; message.Foreground = Ux.Rgb(argb & 0xFFFFFFu, 1); message.Visibility = Visibility.Visible; }
		void SetBusy(bool busy)
		{
			foreach (Button a in actions)
			{
				a.IsEnabled = !busy;
			}
		}

		// Шапка.
		var head = new DockPanel();
		UIElement avatar = StaffScreen.Avatar(employee, 48);
		DockPanel.SetDock(avatar, Dock.Left);
		head.Children.Add(avatar);
		var names = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
		names.Children.Add(Ux.Text(employee.DisplayName, "Garvora.Text.Title"));
		names.Children.Add(Ux.Muted(roleLabel));
		head.Children.Add(names);
		body.Children.Add(head);

		var pills = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
		foreach (UIElement pill in StaffScreen.Pills(employee, onShift, showOffShift: true))
		{
			pills.Children.Add(pill);
		}
		body.Children.Add(pills);
		if (!string.IsNullOrWhiteSpace(employee.Source))
		{
			body.Children.Add(Ux.Caption(BusinessStrings.StaffExternalRecord + ": " + employee.Source));
		}

		// A blank or whitespace address becomes null, so the email block and the invite button
		// both rely on a single null check.
		var email = string.IsNullOrWhiteSpace(employee.Email) ? null : employee.Email;
		if (email != null)
		{
			TextBlock emailText = Ux.Text(email, "Garvora.Text.Body");
			emailText.Margin = new Thickness(0, 12, 0, 4);
			body.Children.Add(emailText);
			var write = Ux.Button(BusinessStrings.StaffWrite, "staff-write", () => External.Open("mailto:" + email), ButtonKind.Normal);
			var copy = Ux.Button(BusinessStrings.StaffCopyEmail, null, () =>
			{
				if (Copy(email)) { Msg(BusinessStrings.StaffEmailCopied, OkArgb); }
			}, ButtonKind.Normal);
			copy.Margin = new Thickness(8, 0, 0, 0);
			body.Children.Add(Ux.Row(new UIElement[] { write, copy }));
		}

		// Смена на сегодня.
		TextBlock head2 = Ux.Caption(BusinessStrings.StaffTodayShift);
		head2.Margin = new Thickness(0, 14, 0, 0);
		body.Children.Add(head2);
		if (todayShifts.Count == 0)
		{
			body.Children.Add(Ux.Text(BusinessStrings.StaffNoShiftToday, "Garvora.Text.Body"));
		}
		else
		{
			foreach (StaffShift shift in todayShifts)
			{
				body.Children.Add(Ux.Text(StaffController.TodayLine(shift, zone, c.Now, StaffScreen.ShiftStateLabel), "Garvora.Text.Body"));
			}
		}

		if (planFact is StaffPlanFact fact)
		{
			TextBlock head3 = Ux.Caption(BusinessStrings.StaffMonthTotals);
			head3.Margin = new Thickness(0, 14, 0, 0);
			body.Children.Add(head3);
			body.Children.Add(Ux.Text($"{BusinessStrings.StaffPlannedHours}: {StaffScreen.Minutes(fact.PlannedMin)} · {BusinessStrings.StaffActualHours}: {StaffScreen.Minutes(fact.ActualMin)} · {fact.WorkedShifts}/{fact.PlannedShifts} {BusinessStrings.StaffShiftsUnit}", "Garvora.Text.Body"));
		}

		body.Children.Add(message);
		body.Children.Add(extra);

		if (canManage)
		{
			var actionRow = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
			// An invite needs both login access and an address to send to; otherwise the button is
			// not created at all.
			if (employee.LoginEnabled && email != null)
			{
				var invite = Ux.Button(BusinessStrings.StaffSendInvite, "staff-send-invite", InviteAsync, ButtonKind.Normal);
				invite.HorizontalAlignment = HorizontalAlignment.Stretch;
				actions.Add(invite);
				actionRow.Children.Add(invite);
			}
			// The label follows the state at the moment the card opens; ActiveAsync reads the same
			// IsActive flag to decide which way to switch.
			var block = Ux.Button(employee.IsActive ? BusinessStrings.StaffBlock : BusinessStrings.StaffUnblock, "staff-block", ActiveAsync, ButtonKind.Normal);
			block.HorizontalAlignment = HorizontalAlignment.Stretch;
			block.Margin = new Thickness(0, 8, 0, 0);
			actions.Add(block);
			actionRow.Children.Add(block);
			var remove = Ux.Button(BusinessStrings.StaffRemove, "staff-remove", DeleteAsync, ButtonKind.Danger);
			remove.HorizontalAlignment = HorizontalAlignment.Stretch;
			remove.Margin = new Thickness(0, 8, 0, 0);
			actions.Add(remove);
			actionRow.Children.Add(remove);
			body.Children.Add(actionRow);
		}

		TextBlock note = Ux.Caption(BusinessStrings.StaffWebOnlyNote);
		note.Margin = new Thickness(0, 14, 0, 0);
		body.Children.Add(note);

		async void InviteAsync()
		{
			SetBusy(true);
			// Removes any copy-password button left by an earlier attempt, so repeated invites do
			// not pile up buttons.
			extra.Children.Clear();
			StaffResult<StaffInvite> outcome = await c.InviteAsync(employee.Sub, life);
			switch (outcome)
			{
				case StaffResult<StaffInvite>.Ok ok:
					{
						StaffInvite invite = ok.Value!;
						// A manual invite means the mail did not go out. The temporary password is
						// offered only through a copy button, and only when the server returned a
						// non-empty one.
						if (invite.IsManual)
						{
							Msg(BusinessStrings.StaffErrMailFailed, DangerArgb);
							if (invite.TempPassword.Length > 0)
							{
								extra.Children.Add(Ux.Button(BusinessStrings.StaffCopyPassword, null,
									() => { if (Copy(invite.TempPassword)) { Msg(BusinessStrings.StaffPasswordCopied, OkArgb); } },
									ButtonKind.Normal));
							}
						}
						else
						{
							// Falls back to the local address when the server reports no
							// recipient, e.g. an empty SentTo shows the card's own email.
							Msg(BusinessStrings.StaffInviteSent + " " + (invite.SentTo.Length > 0 ? invite.SentTo : email), OkArgb);
						}

						break;
					}
				case StaffResult<StaffInvite>.Err err:
					Msg(StaffScreen.ErrorText(err.Code), DangerArgb);
					break;
			}

			// Reached on both outcomes, because the invite leaves the card open either way.
			SetBusy(false);
		}

		async void ActiveAsync()
		{
			// For an active employee deactivate is true, so the request sends false to
			// SetActiveAsync and the confirmation is marked destructive.
			bool deactivate = employee.IsActive;
			bool ok = await GarvoraDialogs.ShowAsync(screen, new GarvoraDialog
			{
				Title = BusinessStrings.StaffCardTitle,
				Content = new TextBlock { Text = deactivate ? BusinessStrings.StaffBlockConfirm : BusinessStrings.StaffUnblockConfirm, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 },
				PrimaryText = deactivate ? BusinessStrings.StaffBlock : BusinessStrings.StaffUnblock,
				SecondaryText = BusinessStrings.Cancel,
				IsDestructive = deactivate,
			});
			// Cancelling returns before SetBusy, so the buttons are never disabled for a declined
			// action.
			if (!ok)
			{
				return;
			}
			SetBusy(true);
			StaffResult<StaffUpdate> outcome = await c.SetActiveAsync(employee.Sub, !deactivate, life);
			switch (outcome)
			{
				case StaffResult<StaffUpdate>.Ok updated:
					{
						IReadOnlyList<string> unreturned = updated.Value.UnreturnedProperty;
						// Any unreturned items are joined into the toast, e.g. ["key", "laptop"]
						// gives the unreturned-property text followed by " key, laptop"; an empty
						// list gives the plain saved toast.
						screen.Toast(unreturned.Count == 0 ? BusinessStrings.SavedToast : BusinessStrings.StaffUnreturnedProperty + " " + string.Join(", ", unreturned), null);
						// The buttons stay disabled on success because the card is closing.
						dialog?.RequestClose(true);
						break;
					}
				case StaffResult<StaffUpdate>.Err err:
					Msg(StaffScreen.ErrorText(err.Code), DangerArgb);
					SetBusy(false);
					break;
			}
		}

		async void DeleteAsync()
		{
			// Подтверждение необратимого действия — отдельным диалогом.
			if (!await GarvoraDialogs.ConfirmIrreversibleAsync(
				screen, BusinessStrings.StaffCardTitle, BusinessStrings.StaffRemoveConfirm, BusinessStrings.StaffRemove, null))
			{
				return;
			}
			SetBusy(true);
			StaffResult<bool> outcome = await c.DeleteAsync(employee.Sub, life);
			switch (outcome)
			{
				// Only the Ok case matters here; its bool value is not inspected before the card
				// closes.
				case StaffResult<bool>.Ok:
					dialog?.RequestClose(true);
					break;
				case StaffResult<bool>.Err err:
					Msg(StaffScreen.ErrorText(err.Code), DangerArgb);
					SetBusy(false);
					break;
			}
		}

		dialog = new StaffSheetDialog
		{
			Title = BusinessStrings.StaffCardTitle,
			Content = new ScrollViewer { Content = body, MaxHeight = 640, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
			SecondaryText = BusinessStrings.Close,
		};
		// Completes only when the card is closed, whether by the Close button or by a handler's
		// RequestClose.
		await GarvoraDialogs.ShowAsync(screen, dialog);
	}

	/// <summary>Копирует текст в буфер; false — буфер недоступен.</summary>
	internal static bool Copy(string text)
	{
		// Clipboard.SetText throws ExternalException when the system clipboard cannot be opened;
		// callers then show no "copied" message.
		try
		{
			Clipboard.SetText(text);
			return true;
		}
		catch (ExternalException)
		{
			return false;
		}
	}
}
