/*
 * Exposes the business-orders string catalog as typed C# members that all share one static
 * GarvoraStringTable, built from this assembly, the resource base name
 * BrareTec.Strings.OrdersStrings and the catalog id. Plain text members call Table.Get with their
 * key on every read. Template members call Table.Format with one (name, value) pair per argument,
 * and because the name comes from nameof it always equals the C# parameter name. RetryBanner
 * chooses among five of these members based on an owner-retry view and block. A module initializer
 * registers Table with GarvoraStrings, and AllKeys and the nested Keys class repeat the key names
 * as plain strings.
 */
using System;
using System.Runtime.CompilerServices;

namespace BrareTec.Strings;

/// <summary>
/// Typed access to the <c>business-orders</c> string catalog.
/// The UI reads <see cref="Table"/> directly for lookups by key.
/// </summary>
public static class OrdersStrings
{
    /// <summary>The catalog: assembly, resource base name and catalog id.</summary>
    public static readonly Garvora.UI.Localization.GarvoraStringTable Table =
        new(
            typeof(OrdersStrings).Assembly,
            "BrareTec.Strings.OrdersStrings",
            "business-orders");

    // ---- Keys ----

    public static string NoOrders => Table.Get("NoOrders");
    /// <summary>
    /// Each parameterless member like this one is an expression-bodied property, so every read runs
    /// Table.Get again with its literal key; this class keeps no copy of the text between reads.
    /// </summary>
    public static string Refresh => Table.Get("Refresh");
    /// <summary>
    /// Live and Offline are two separate keys, and nothing here looks at connection state, so the
    /// caller decides which of the two to show.
    /// </summary>
    public static string Live => Table.Get("Live");
    public static string Offline => Table.Get("Offline");
    /// <summary>
    /// One key is spelled four times: in the Get literal, the property name, the matching Keys
    /// constant and the AllKeys entry. None is derived from another, so renaming a key means
    /// changing all four by hand.
    /// </summary>
    public static string AuthFailed => Table.Get("AuthFailed");
    /// <summary>
    /// AllLocations and FilterAll are read from distinct keys, so the catalog can give them
    /// different text even where a screen uses them in similar places.
    /// </summary>
    public static string AllLocations => Table.Get("AllLocations");
    public static string FilterAll => Table.Get("FilterAll");
    /// <summary>
    /// StatusNew through StatusAwaitingCourier are thirteen independent lookups. This class has no
    /// mapping from an order status value to these keys, so callers pick the property themselves.
    /// </summary>
    public static string StatusNew => Table.Get("StatusNew");
    public static string StatusInProgress => Table.Get("StatusInProgress");
    public static string StatusAwaitingPickup => Table.Get("StatusAwaitingPickup");
    public static string StatusPending => Table.Get("StatusPending");
    public static string StatusCompleted => Table.Get("StatusCompleted");
    public static string StatusCancelled => Table.Get("StatusCancelled");
    public static string StatusPaid => Table.Get("StatusPaid");
    public static string StatusReady => Table.Get("StatusReady");
    public static string StatusDelivering => Table.Get("StatusDelivering");
    public static string StatusDelivered => Table.Get("StatusDelivered");
    /// <summary>
    /// StatusMerged takes no argument. The merge text that names a bill is BillScanMerged further
    /// down, which passes the scanned bill into Format.
    /// </summary>
    public static string StatusMerged => Table.Get("StatusMerged");
    public static string StatusAwaitingGuest => Table.Get("StatusAwaitingGuest");
    public static string StatusAwaitingCourier => Table.Get("StatusAwaitingCourier");
    public static string MarkAsPaid => Table.Get("MarkAsPaid");
    /// <summary>
    /// OrderNumber and ItemsCount are plain lookups with no arguments, so any number shown beside
    /// them is joined by the caller rather than filled in through Format.
    /// </summary>
    public static string OrderNumber => Table.Get("OrderNumber");
    public static string ItemsCount => Table.Get("ItemsCount");
    /// <summary>
    /// The bare Unconfirmed text is a separate key from the three Unconfirmed templates below,
    /// which take a status, a count or an item through Format.
    /// </summary>
    public static string Unconfirmed => Table.Get("Unconfirmed");
    public static string OrderItems => Table.Get("OrderItems");
    public static string Total => Table.Get("Total");
    public static string Mine => Table.Get("Mine");
    /// <summary>
    /// BrowsingNow and BrowsingNoTable are two fixed texts; neither takes a table or a count, so
    /// the caller chooses one and adds any details itself.
    /// </summary>
    public static string BrowsingNow => Table.Get("BrowsingNow");
    public static string BrowsingNoTable => Table.Get("BrowsingNoTable");
    public static string WaiterCalling => Table.Get("WaiterCalling");
    public static string WaiterAcknowledged => Table.Get("WaiterAcknowledged");
    public static string DismissWaiter => Table.Get("DismissWaiter");
    /// <summary>
    /// ErrorPrefix is a plain lookup and no template in this class takes an error argument, so
    /// joining the prefix to the error detail is left to the caller.
    /// </summary>
    public static string ErrorPrefix => Table.Get("ErrorPrefix");
    public static string ErrorFailedToLoadOrder => Table.Get("ErrorFailedToLoadOrder");
    /// <summary>
    /// RefreshFailed and Retry are separate keys; a screen that shows a failure with a retry button
    /// reads both.
    /// </summary>
    public static string RefreshFailed => Table.Get("RefreshFailed");
    public static string Retry => Table.Get("Retry");
    public static string AddItems => Table.Get("AddItems");
    public static string PayAndClose => Table.Get("PayAndClose");
    public static string Settings => Table.Get("Settings");
    public static string ModeMonitor => Table.Get("ModeMonitor");
    /// <summary>
    /// The three Payment keys are read independently, and nothing in this class maps a payment
    /// method to one of them.
    /// </summary>
    public static string PaymentCash => Table.Get("PaymentCash");
    public static string PaymentCardOnDelivery => Table.Get("PaymentCardOnDelivery");
    public static string PaymentOnline => Table.Get("PaymentOnline");
    public static string OutsideZone => Table.Get("OutsideZone");
    public static string CourierNotesLabel => Table.Get("CourierNotesLabel");
    public static string CustomerNotesLabel => Table.Get("CustomerNotesLabel");
    public static string ScheduledForLabel => Table.Get("ScheduledForLabel");
    public static string AsapLabel => Table.Get("AsapLabel");
    /// <summary>
    /// MinutesShort takes no number. A caller showing a count of minutes with it joins the two
    /// itself, unlike ScheduleInMinutes and CourseWaitBadge, which pass their numbers into Format.
    /// </summary>
    public static string MinutesShort => Table.Get("MinutesShort");
    public static string PickupSelfLabel => Table.Get("PickupSelfLabel");
    /// <summary>
    /// The four Phone keys carry no customer figures. Counts and amounts shown next to them come
    /// from the caller, because none of these members accepts an argument.
    /// </summary>
    public static string PhoneNewCustomer => Table.Get("PhoneNewCustomer");
    public static string PhonePriorCompleted => Table.Get("PhonePriorCompleted");
    public static string PhoneLifetimeSpent => Table.Get("PhoneLifetimeSpent");
    public static string PhoneTotalAll => Table.Get("PhoneTotalAll");
    /// <summary>
    /// StateNew through StateCancelled are eight keys separate from the Status set above.
    /// StateReady and StatusReady, StatePaid and StatusPaid, and StateCancelled and StatusCancelled
    /// are different entries and may hold different text.
    /// </summary>
    public static string StateNew => Table.Get("StateNew");
    public static string StateAccepted => Table.Get("StateAccepted");
    public static string StatePreparing => Table.Get("StatePreparing");
    public static string StateReady => Table.Get("StateReady");
    public static string StateServed => Table.Get("StateServed");
    public static string StatePaid => Table.Get("StatePaid");
    public static string StateRejected => Table.Get("StateRejected");
    public static string StateCancelled => Table.Get("StateCancelled");
    /// <summary>
    /// The Flash keys from here to FlashItemPrefix take no arguments, so none of them names the
    /// order or item it refers to.
    /// </summary>
    public static string FlashPending => Table.Get("FlashPending");
    public static string FlashActionFailed => Table.Get("FlashActionFailed");
    public static string FlashSentToKitchen => Table.Get("FlashSentToKitchen");
    public static string FlashMarkedCompleted => Table.Get("FlashMarkedCompleted");
    public static string FlashMarkedPaid => Table.Get("FlashMarkedPaid");
    public static string FlashAwaitingPickup => Table.Get("FlashAwaitingPickup");
    public static string FlashOrderCancelled => Table.Get("FlashOrderCancelled");
    /// <summary>
    /// FlashItemPrefix is fixed text with no item argument; any item name is appended by the
    /// caller.
    /// </summary>
    public static string FlashItemPrefix => Table.Get("FlashItemPrefix");
    public static string AcceptOrder => Table.Get("AcceptOrder");
    public static string RejectOrder => Table.Get("RejectOrder");
    public static string CancelOrderAction => Table.Get("CancelOrderAction");
    /// <summary>
    /// DialogKeep is a lone key; this class does not pair it with any particular confirm text.
    /// </summary>
    public static string DialogKeep => Table.Get("DialogKeep");
    public static string ReasonLabel => Table.Get("ReasonLabel");
    public static string ReasonPlaceholder => Table.Get("ReasonPlaceholder");
    /// <summary>
    /// The five preset reasons from ReasonCashierError to ReasonTestTraining are independent
    /// lookups. ReasonLabel and ReasonPlaceholder above are the field texts, not reasons.
    /// </summary>
    public static string ReasonCashierError => Table.Get("ReasonCashierError");
    public static string ReasonGuestDecline => Table.Get("ReasonGuestDecline");
    public static string ReasonDishDefect => Table.Get("ReasonDishDefect");
    public static string ReasonLongWait => Table.Get("ReasonLongWait");
    public static string ReasonTestTraining => Table.Get("ReasonTestTraining");
    /// <summary>
    /// CourierLabel and the assign, reassign and unassign actions carry no courier name; only
    /// LifecycleReturningWith and the receive messages further down pass a courier into Format.
    /// </summary>
    public static string CourierLabel => Table.Get("CourierLabel");
    public static string AssignToCourier => Table.Get("AssignToCourier");
    public static string ReassignCourier => Table.Get("ReassignCourier");
    public static string UnassignCourier => Table.Get("UnassignCourier");
    /// <summary>
    /// FlashCourierAssigned and FlashCourierUnassigned take no arguments, so the confirmation does
    /// not name the courier.
    /// </summary>
    public static string FlashCourierAssigned => Table.Get("FlashCourierAssigned");
    public static string FlashCourierUnassigned => Table.Get("FlashCourierUnassigned");
    /// <summary>
    /// The four CallReason keys are independent lookups, and this class has no mapping from a
    /// call-reason value to them.
    /// </summary>
    public static string CallReasonBill => Table.Get("CallReasonBill");
    public static string CallReasonWater => Table.Get("CallReasonWater");
    public static string CallReasonMenuHelp => Table.Get("CallReasonMenuHelp");
    public static string CallReasonOther => Table.Get("CallReasonOther");

    /// <summary>Relative-time text for a refresh N seconds ago.</summary>
    public static string SyncedSecondsAgo(object n) =>
        Table.Format("SyncedSecondsAgo", (nameof(n), n));

    /// <summary>Relative-time text for a refresh N minutes ago.</summary>
    public static string SyncedMinutesAgo(object n) =>
        Table.Format("SyncedMinutesAgo", (nameof(n), n));

    /// <summary>Banner: order needs confirmation — status badge + count.</summary>
    public static string UnconfirmedOrderStatus(object status, object n) =>
        Table.Format("UnconfirmedOrderStatus", (nameof(status), status), (nameof(n), n));

    /// <summary>Banner: item needs confirmation — status badge + item text.</summary>
    public static string UnconfirmedItemStatus(object status, object item) =>
        Table.Format("UnconfirmedItemStatus", (nameof(status), status), (nameof(item), item));

    /// <summary>Banner: waiter call needs confirmation — count.</summary>
    public static string UnconfirmedWaiterCall(object n) =>
        Table.Format("UnconfirmedWaiterCall", (nameof(n), n));
    /// <summary>
    /// Plain lookups and Format templates are interleaved from here on; only members with
    /// parameters go through Format.
    /// </summary>
    public static string NoStaffAccess => Table.Get("NoStaffAccess");
    public static string StaffAccessWarning => Table.Get("StaffAccessWarning");
    public static string NoticeDismiss => Table.Get("NoticeDismiss");

    /// <summary>Header: items awaiting table service.</summary>
    public static string ToServeTitle(object n) =>
        Table.Format("ToServeTitle", (nameof(n), n));
    /// <summary>
    /// ServedAction has no count, whereas ServeAllReady and ServedUndoMsg around it pass n to
    /// Format.
    /// </summary>
    public static string ServedAction => Table.Get("ServedAction");

    /// <summary>Bulk-serve button.</summary>
    public static string ServeAllReady(object n) =>
        Table.Format("ServeAllReady", (nameof(n), n));

    /// <summary>Undo window message after a serve.</summary>
    public static string ServedUndoMsg(object n) =>
        Table.Format("ServedUndoMsg", (nameof(n), n));
    /// <summary>
    /// UndoAction is only the action text; the message that counts the served items is
    /// ServedUndoMsg above.
    /// </summary>
    public static string UndoAction => Table.Get("UndoAction");
    /// <summary>
    /// ItemCancelledMsg takes no item argument, so it cannot name the cancelled item.
    /// </summary>
    public static string ItemCancelledMsg => Table.Get("ItemCancelledMsg");
    public static string StepBackAction => Table.Get("StepBackAction");
    public static string MoreActions => Table.Get("MoreActions");
    public static string CancelItemAction => Table.Get("CancelItemAction");
    /// <summary>
    /// ConfirmCancelCookingItem is fixed text; the item it refers to is not passed in.
    /// </summary>
    public static string ConfirmCancelCookingItem => Table.Get("ConfirmCancelCookingItem");
    public static string TakeOrderAction => Table.Get("TakeOrderAction");

    /// <summary>Card chip when the order is claimed by another staff member.</summary>
    public static string OrderWaiterLabel(object name) =>
        Table.Format("OrderWaiterLabel", (nameof(name), name));
    /// <summary>
    /// FlashOrderTaken carries no name, whereas OrderWaiterLabel above passes the other staff
    /// member's name under the placeholder name.
    /// </summary>
    public static string FlashOrderTaken => Table.Get("FlashOrderTaken");

    /// <summary>Order-header guest-count chip + Details label.</summary>
    public static string GuestsLabel(object n) =>
        Table.Format("GuestsLabel", (nameof(n), n));

    /// <summary>Item guest-assignment badge ("G2").</summary>
    public static string GuestBadge(object n) =>
        Table.Format("GuestBadge", (nameof(n), n));
    /// <summary>
    /// GuestWholeTable is the argument-free counterpart to GuestBadge above, which formats a guest
    /// number n.
    /// </summary>
    public static string GuestWholeTable => Table.Get("GuestWholeTable");

    /// <summary>Course group label.</summary>
    public static string CourseLabel(object n) =>
        Table.Format("CourseLabel", (nameof(n), n));

    /// <summary>Course group header suffix while held.</summary>
    public static string CourseHeld(object n) =>
        Table.Format("CourseHeld", (nameof(n), n));

    /// <summary>Fire action for a held course group.</summary>
    public static string FireCourse(object n) =>
        Table.Format("FireCourse", (nameof(n), n));
    /// <summary>
    /// FlashCourseFired takes no course number, unlike CourseLabel, CourseHeld and FireCourse
    /// above, which pass n.
    /// </summary>
    public static string FlashCourseFired => Table.Get("FlashCourseFired");
    /// <summary>
    /// FireAtAction is fixed text; the chosen time appears only through FireAtSet, which passes
    /// time to Format.
    /// </summary>
    public static string FireAtAction => Table.Get("FireAtAction");

    /// <summary>Entry banner (appears once a time is chosen).</summary>
    public static string FireAtSet(object time) =>
        Table.Format("FireAtSet", (nameof(time), time));
    /// <summary>
    /// FireAtTitle has no summary of its own. Like every template member, it sends its argument
    /// under the name n, taken from nameof, so the FireAtTitle template must use that placeholder.
    /// Renaming the parameter would change the name sent to Format.
    /// </summary>
    public static string FireAtTitle(object n) =>
        Table.Format("FireAtTitle", (nameof(n), n));
    /// <summary>
    /// FireAtHint is a plain lookup with no time or course number.
    /// </summary>
    public static string FireAtHint => Table.Get("FireAtHint");
    /// <summary>
    /// ScheduleClear, ScheduleApply and ScheduleCancel are three separate button keys read one at a
    /// time.
    /// </summary>
    public static string ScheduleClear => Table.Get("ScheduleClear");
    public static string ScheduleApply => Table.Get("ScheduleApply");
    public static string ScheduleCancel => Table.Get("ScheduleCancel");

    /// <summary>Preset chip.</summary>
    public static string ScheduleInMinutes(object n) =>
        Table.Format("ScheduleInMinutes", (nameof(n), n));
    /// <summary>
    /// ScheduleTimeLabel is fixed text; the time value comes from the caller.
    /// </summary>
    public static string ScheduleTimeLabel => Table.Get("ScheduleTimeLabel");
    /// <summary>
    /// ScheduleTooSoon carries no time or minimum, and the check that leads to it happens outside
    /// this class.
    /// </summary>
    public static string ScheduleTooSoon => Table.Get("ScheduleTooSoon");

    /// <summary>Flash after a course fire time is saved.</summary>
    public static string FlashFireAtSaved(object n, object time) =>
        Table.Format("FlashFireAtSaved", (nameof(n), n), (nameof(time), time));
    /// <summary>
    /// FlashScheduleCleared takes no course or time, unlike FlashFireAtSaved above, which passes
    /// both n and time.
    /// </summary>
    public static string FlashScheduleCleared => Table.Get("FlashScheduleCleared");

    /// <summary>Confirm dialog with the previous print time.</summary>
    public static string KitchenReprintNote(object n, object time) =>
        Table.Format("KitchenReprintNote", (nameof(n), n), (nameof(time), time));
    /// <summary>
    /// KitchenReprintAction is the action text only; the previous print time is formatted by
    /// KitchenReprintNote above.
    /// </summary>
    public static string KitchenReprintAction => Table.Get("KitchenReprintAction");
    /// <summary>
    /// FlashKitchenReprint takes no arguments.
    /// </summary>
    public static string FlashKitchenReprint => Table.Get("FlashKitchenReprint");
    /// <summary>
    /// TableScheduleAction is fixed text, while TableScheduleSet and FlashTableScheduled around it
    /// pass a time to Format.
    /// </summary>
    public static string TableScheduleAction => Table.Get("TableScheduleAction");

    /// <summary>Scheduled time line for a table order.</summary>
    public static string TableScheduleSet(object time) =>
        Table.Format("TableScheduleSet", (nameof(time), time));
    /// <summary>
    /// TableScheduleTitle and TableScheduleHint are plain lookups with no time argument.
    /// </summary>
    public static string TableScheduleTitle => Table.Get("TableScheduleTitle");
    public static string TableScheduleHint => Table.Get("TableScheduleHint");

    /// <summary>Flash after a table order is scheduled.</summary>
    public static string FlashTableScheduled(object time) =>
        Table.Format("FlashTableScheduled", (nameof(time), time));

    /// <summary>"N waiting" badge — the course group has waited min min.</summary>
    public static string CourseWaitBadge(object n, object min) =>
        Table.Format("CourseWaitBadge", (nameof(n), n), (nameof(min), min));

    /// <summary>Held-course header after the waiter starts at the free course.</summary>
    public static string CourseFireWaiting(object min) =>
        Table.Format("CourseFireWaiting", (nameof(min), min));
    /// <summary>
    /// PrepAhead and PrepAheadSent are two separate keys and take no item or count.
    /// </summary>
    public static string PrepAhead => Table.Get("PrepAhead");
    public static string PrepAheadSent => Table.Get("PrepAheadSent");

    /// <summary>Badge on a prep-ahead printed item.</summary>
    public static string PrepBadge => Table.Get("PrepBadge");
    /// <summary>
    /// BillCodeCaption is fixed text; any bill code shown with it is supplied by the caller.
    /// </summary>
    public static string BillCodeCaption => Table.Get("BillCodeCaption");
    /// <summary>
    /// BillScanNotFound, BillScanClosed and BillScanAlreadyOpen take no arguments, so none of them
    /// names the scanned bill; only BillScanOpened and the merge templates below pass scanned into
    /// Format.
    /// </summary>
    public static string BillScanNotFound => Table.Get("BillScanNotFound");
    public static string BillScanClosed => Table.Get("BillScanClosed");
    public static string BillScanAlreadyOpen => Table.Get("BillScanAlreadyOpen");

    /// <summary>Text naming the scanned bill that was opened.</summary>
    public static string BillScanOpened(object scanned) =>
        Table.Format("BillScanOpened", (nameof(scanned), scanned));

    /// <summary>Ask on a different table (guest merge).</summary>
    public static string BillScanMergeAsk(object scanned, object current) =>
        Table.Format("BillScanMergeAsk", (nameof(scanned), scanned), (nameof(current), current));
    /// <summary>
    /// BillScanMergeOk is fixed text, separate from BillScanMergeAsk above, which names both the
    /// scanned and the current bill.
    /// </summary>
    public static string BillScanMergeOk => Table.Get("BillScanMergeOk");

    /// <summary>Ask to open the scanned bill instead.</summary>
    public static string BillScanOpenInstead(object scanned) =>
        Table.Format("BillScanOpenInstead", (nameof(scanned), scanned));

    /// <summary>Flash after a successful merge.</summary>
    public static string BillScanMerged(object scanned) =>
        Table.Format("BillScanMerged", (nameof(scanned), scanned));
    /// <summary>
    /// BillScanTicketBusy is a plain lookup with no bill argument.
    /// </summary>
    public static string BillScanTicketBusy => Table.Get("BillScanTicketBusy");
    /// <summary>
    /// OpenBillsTitle carries no count; the count appears only in OpenBillsMenu.
    /// </summary>
    public static string OpenBillsTitle => Table.Get("OpenBillsTitle");

    /// <summary>The menu button with the open-bills count.</summary>
    public static string OpenBillsMenu(object n) =>
        Table.Format("OpenBillsMenu", (nameof(n), n));
    /// <summary>
    /// OpenBillsEmpty is its own key. OpenBillsMenu above formats any n, including zero, and this
    /// class does not choose between the two.
    /// </summary>
    public static string OpenBillsEmpty => Table.Get("OpenBillsEmpty");
    /// <summary>
    /// BillKindLabel and the four BillKind values are independent lookups; nothing here maps a bill
    /// kind to one of them.
    /// </summary>
    public static string BillKindLabel => Table.Get("BillKindLabel");
    public static string BillKindDineIn => Table.Get("BillKindDineIn");
    public static string BillKindTakeout => Table.Get("BillKindTakeout");
    public static string BillKindDelivery => Table.Get("BillKindDelivery");
    public static string BillKindOnline => Table.Get("BillKindOnline");
    /// <summary>
    /// LifecycleStatusReturning and LifecycleSectionReturning are distinct keys, so a status text
    /// and a section heading can differ.
    /// </summary>
    public static string LifecycleStatusReturning => Table.Get("LifecycleStatusReturning");
    public static string LifecycleSectionReturning => Table.Get("LifecycleSectionReturning");
    /// <summary>
    /// The two Lifecycle badges are fixed texts. The matching card lines with a reason and time are
    /// the LifecycleDisp templates below.
    /// </summary>
    public static string LifecycleBadgeUnavailable => Table.Get("LifecycleBadgeUnavailable");
    public static string LifecycleBadgeOverdue => Table.Get("LifecycleBadgeOverdue");
    /// <summary>
    /// The three Lifecycle button keys take no order or courier; each is read on its own.
    /// </summary>
    public static string LifecycleBtnReturnToVenue => Table.Get("LifecycleBtnReturnToVenue");
    public static string LifecycleBtnRetryDelivery => Table.Get("LifecycleBtnRetryDelivery");
    public static string LifecycleBtnReceiveReturn => Table.Get("LifecycleBtnReceiveReturn");

    /// <summary>Order-card unavailable line (<c>reason</c> = reason + sep already applied, or empty).</summary>
    public static string LifecycleDispUnavailable(object reason, object time) =>
        Table.Format("LifecycleDispUnavailable", (nameof(reason), reason), (nameof(time), time));

    /// <summary>Order-card overdue line.</summary>
    public static string LifecycleDispOverdue(object time) =>
        Table.Format("LifecycleDispOverdue", (nameof(time), time));

    /// <summary>Order-card returning-with courier line.</summary>
    public static string LifecycleReturningWith(object courier) =>
        Table.Format("LifecycleReturningWith", (nameof(courier), courier));
    /// <summary>
    /// LifecycleCancelledReturn and LifecycleSelfReceive are plain lookups with no order or courier
    /// argument.
    /// </summary>
    public static string LifecycleCancelledReturn => Table.Get("LifecycleCancelledReturn");
    public static string LifecycleSelfReceive => Table.Get("LifecycleSelfReceive");

    /// <summary>Confirm dialog title for receiving a return.</summary>
    public static string LifecycleReceiveTitle => Table.Get("LifecycleReceiveTitle");

    /// <summary>Confirm message naming the order and the courier.</summary>
    public static string LifecycleReceiveMessage(object order, object courier) =>
        Table.Format("LifecycleReceiveMessage", (nameof(order), order), (nameof(courier), courier));
    /// <summary>
    /// Takes the same two arguments under the same names as LifecycleReceiveMessage above but reads
    /// its own key, so both templates must use the order and courier placeholders.
    /// </summary>
    public static string LifecycleReceiveMessageCancelled(object order, object courier) =>
        Table.Format("LifecycleReceiveMessageCancelled", (nameof(order), order), (nameof(courier), courier));

    /// <summary>Modal copy.</summary>
    public static string LifecycleModalReturnTitle => Table.Get("LifecycleModalReturnTitle");
    /// <summary>
    /// LifecycleModalReturnHint has no arguments, like the modal title before it.
    /// </summary>
    public static string LifecycleModalReturnHint => Table.Get("LifecycleModalReturnHint");
    /// <summary>
    /// LifecycleReasonLabel and LifecycleNoteLabel are field labels, separate from the preset
    /// reason keys that follow.
    /// </summary>
    public static string LifecycleReasonLabel => Table.Get("LifecycleReasonLabel");
    public static string LifecycleNoteLabel => Table.Get("LifecycleNoteLabel");
    /// <summary>
    /// The nine preset return reasons, from LifecycleReasonNoAnswer to
    /// LifecycleReasonOrderCancelled, are independent lookups with no mapping from a reason code in
    /// this class.
    /// </summary>
    public static string LifecycleReasonNoAnswer => Table.Get("LifecycleReasonNoAnswer");
    public static string LifecycleReasonWrongAddress => Table.Get("LifecycleReasonWrongAddress");
    public static string LifecycleReasonRefused => Table.Get("LifecycleReasonRefused");
    public static string LifecycleReasonAccessDenied => Table.Get("LifecycleReasonAccessDenied");
    public static string LifecycleReasonOther => Table.Get("LifecycleReasonOther");
    public static string LifecycleReasonCustomerUnavailable => Table.Get("LifecycleReasonCustomerUnavailable");
    public static string LifecycleReasonCourierIssue => Table.Get("LifecycleReasonCourierIssue");
    public static string LifecycleReasonDispatcher => Table.Get("LifecycleReasonDispatcher");
    public static string LifecycleReasonOrderCancelled => Table.Get("LifecycleReasonOrderCancelled");

    /// <summary>Rejection reasons for lifecycle actions.</summary>
    public static string LifecycleRejStale => Table.Get("LifecycleRejStale");
    /// <summary>
    /// The rejection texts from LifecycleRejStale to LifecycleRejNoSession are eight fixed keys;
    /// this class does not map a rejection code to any of them.
    /// </summary>
    public static string LifecycleRejClosed => Table.Get("LifecycleRejClosed");
    public static string LifecycleRejAttemptOpen => Table.Get("LifecycleRejAttemptOpen");
    public static string LifecycleRejNoOpenAttempt => Table.Get("LifecycleRejNoOpenAttempt");
    public static string LifecycleRejReturnOpen => Table.Get("LifecycleRejReturnOpen");
    public static string LifecycleRejNoOpenReturn => Table.Get("LifecycleRejNoOpenReturn");
    public static string LifecycleRejGeneric => Table.Get("LifecycleRejGeneric");
    public static string LifecycleRejForbidden => Table.Get("LifecycleRejForbidden");
    public static string LifecycleRejNoSession => Table.Get("LifecycleRejNoSession");
    /// <summary>
    /// LifecycleDialogStale is a separate key from LifecycleRejStale, so the dialog text and the
    /// rejection text can differ.
    /// </summary>
    public static string LifecycleDialogStale => Table.Get("LifecycleDialogStale");

    /// <summary>Owner-retry banner: awaiting banner template ({n}th attempt / {max} / {time}).</summary>
    public static string LifecycleRetryPending(object n, object max, object time) =>
        Table.Format("LifecycleRetryPending", (nameof(n), n), (nameof(max), max), (nameof(time), time));
    /// <summary>
    /// RetryBanner returns this text in the Awaiting view when the block's State is exactly
    /// "assigning" (== is ordinal and case-sensitive). Otherwise it formats LifecycleRetryPending,
    /// clamping Attempt into 1 through Max(MaxRetries, 1). For example, Attempt 5 with MaxRetries 3
    /// gives n 3 and max 3, Attempt 0 gives n 1, and a null block gives n 1 and max 3. The time
    /// comes from clock(DueAt), which may receive null.
    /// </summary>
    public static string LifecycleRetryAssigning => Table.Get("LifecycleRetryAssigning");
    /// <summary>
    /// RetryBanner returns this text in the Attention view for any State other than "failed",
    /// including a null block.
    /// </summary>
    public static string LifecycleRetryAttention => Table.Get("LifecycleRetryAttention");
    /// <summary>
    /// RetryBanner calls this in the Exhausted view with Max(Attempt ?? 0, 0), so a missing block
    /// or a null Attempt gives n 0, Attempt -2 also gives 0, and Attempt 4 passes through as 4. The
    /// argument is sent under the name n.
    /// </summary>
    public static string LifecycleRetryExhausted(object n) =>
        Table.Format("LifecycleRetryExhausted", (nameof(n), n));
    /// <summary>
    /// Chosen only in the Attention view when State is exactly "failed". Views other than Awaiting,
    /// Exhausted and Attention make RetryBanner return null, so callers must handle a missing
    /// banner.
    /// </summary>
    public static string LifecycleRetryFailed => Table.Get("LifecycleRetryFailed");
    /// <summary>
    /// LifecycleExpoSectionReturns and LifecycleReadError are plain lookups that RetryBanner does
    /// not use.
    /// </summary>
    public static string LifecycleExpoSectionReturns => Table.Get("LifecycleExpoSectionReturns");
    public static string LifecycleReadError => Table.Get("LifecycleReadError");

    /// <summary>Cashier-return sheet: how the unconfirmed write is displayed + retried.</summary>
    public static string LifecycleStatePending => Table.Get("LifecycleStatePending");
    /// <summary>
    /// LifecycleStateUnconfirmed and LifecycleRecheck follow LifecycleStatePending as fixed texts
    /// with no arguments.
    /// </summary>
    public static string LifecycleStateUnconfirmed => Table.Get("LifecycleStateUnconfirmed");
    public static string LifecycleRecheck => Table.Get("LifecycleRecheck");


    /// <summary>Owner-retry banner text for the given view: awaiting (assigning or pending attempt),
    /// exhausted or attention; null for any other view.</summary>
    public static string? RetryBanner(
        Garvora.Orders.Courier.OwnerRetry.View view,
        Garvora.Orders.Courier.OwnerRetry.Block? b,
        Func<string?, string> clock) => view switch
    {
        Garvora.Orders.Courier.OwnerRetry.View.Awaiting =>
            b?.State == "assigning" ? LifecycleRetryAssigning
            : LifecycleRetryPending(
                System.Math.Clamp(b?.Attempt ?? 1, 1, System.Math.Max(b?.MaxRetries ?? 3, 1)),
                b?.MaxRetries ?? 3, clock(b?.DueAt)),
        Garvora.Orders.Courier.OwnerRetry.View.Exhausted =>
            LifecycleRetryExhausted(System.Math.Max(b?.Attempt ?? 0, 0)),
        Garvora.Orders.Courier.OwnerRetry.View.Attention =>
            b?.State == "failed" ? LifecycleRetryFailed : LifecycleRetryAttention,
        _ => null,
    };
    /// <summary>Key names, for drift checks.</summary>
    public static readonly string[] AllKeys = new[] { "NoOrders", "Refresh", "Live", "Offline", "AuthFailed", "AllLocations", "FilterAll", "StatusNew", "StatusInProgress", "StatusAwaitingPickup", "StatusPending", "StatusCompleted", "StatusCancelled", "StatusPaid", "StatusReady", "StatusDelivering", "StatusDelivered", "StatusMerged", "StatusAwaitingGuest", "StatusAwaitingCourier", "MarkAsPaid", "OrderNumber", "ItemsCount", "Unconfirmed", "OrderItems", "Total", "Mine", "BrowsingNow", "BrowsingNoTable", "WaiterCalling", "WaiterAcknowledged", "DismissWaiter", "ErrorPrefix", "ErrorFailedToLoadOrder", "RefreshFailed", "Retry", "AddItems", "PayAndClose", "Settings", "ModeMonitor", "PaymentCash", "PaymentCardOnDelivery", "PaymentOnline", "OutsideZone", "CourierNotesLabel", "CustomerNotesLabel", "ScheduledForLabel", "AsapLabel", "MinutesShort", "PickupSelfLabel", "PhoneNewCustomer", "PhonePriorCompleted", "PhoneLifetimeSpent", "PhoneTotalAll", "StateNew", "StateAccepted", "StatePreparing", "StateReady", "StateServed", "StatePaid", "StateRejected", "StateCancelled", "FlashPending", "FlashActionFailed", "FlashSentToKitchen", "FlashMarkedCompleted", "FlashMarkedPaid", "FlashAwaitingPickup", "FlashOrderCancelled", "FlashItemPrefix", "AcceptOrder", "RejectOrder", "CancelOrderAction", "DialogKeep", "ReasonLabel", "ReasonPlaceholder", "ReasonCashierError", "ReasonGuestDecline", "ReasonDishDefect", "ReasonLongWait", "ReasonTestTraining", "CourierLabel", "AssignToCourier", "ReassignCourier", "UnassignCourier", "FlashCourierAssigned", "FlashCourierUnassigned", "CallReasonBill", "CallReasonWater", "CallReasonMenuHelp", "CallReasonOther", "SyncedSecondsAgo", "SyncedMinutesAgo", "UnconfirmedOrderStatus", "UnconfirmedItemStatus", "UnconfirmedWaiterCall", "NoStaffAccess", "StaffAccessWarning", "NoticeDismiss", "ToServeTitle", "ServedAction", "ServeAllReady", "ServedUndoMsg", "UndoAction", "ItemCancelledMsg", "StepBackAction", "MoreActions", "CancelItemAction", "ConfirmCancelCookingItem", "TakeOrderAction", "OrderWaiterLabel", "FlashOrderTaken", "GuestsLabel", "GuestBadge", "GuestWholeTable", "CourseLabel", "CourseHeld", "FireCourse", "FlashCourseFired", "FireAtAction", "FireAtSet", "FireAtTitle", "FireAtHint", "ScheduleClear", "ScheduleApply", "ScheduleCancel", "ScheduleInMinutes", "ScheduleTimeLabel", "ScheduleTooSoon", "FlashFireAtSaved", "FlashScheduleCleared", "KitchenReprintAction", "KitchenReprintNote", "FlashKitchenReprint", "TableScheduleAction", "TableScheduleSet", "TableScheduleTitle", "TableScheduleHint", "FlashTableScheduled", "CourseWaitBadge", "CourseFireWaiting", "PrepAhead", "PrepAheadSent", "PrepBadge", "BillCodeCaption", "BillScanNotFound", "BillScanClosed", "BillScanAlreadyOpen", "BillScanOpened", "BillScanMergeAsk", "BillScanMergeOk", "BillScanOpenInstead", "BillScanMerged", "BillScanTicketBusy", "OpenBillsTitle", "OpenBillsMenu", "OpenBillsEmpty", "BillKindLabel", "BillKindDineIn", "BillKindTakeout", "BillKindDelivery", "BillKindOnline", "LifecycleStatusReturning", "LifecycleSectionReturning", "LifecycleBadgeUnavailable", "LifecycleBadgeOverdue", "LifecycleBtnReturnToVenue", "LifecycleBtnRetryDelivery", "LifecycleBtnReceiveReturn", "LifecycleDispUnavailable", "LifecycleDispOverdue", "LifecycleReturningWith", "LifecycleCancelledReturn", "LifecycleSelfReceive", "LifecycleReceiveTitle", "LifecycleReceiveMessage", "LifecycleReceiveMessageCancelled", "LifecycleModalReturnTitle", "LifecycleModalReturnHint", "LifecycleReasonLabel", "LifecycleNoteLabel", "LifecycleReasonNoAnswer", "LifecycleReasonWrongAddress", "LifecycleReasonRefused", "LifecycleReasonAccessDenied", "LifecycleReasonOther", "LifecycleReasonCustomerUnavailable", "LifecycleReasonCourierIssue", "LifecycleReasonDispatcher", "LifecycleReasonOrderCancelled", "LifecycleRejStale", "LifecycleRejClosed", "LifecycleRejAttemptOpen", "LifecycleRejNoOpenAttempt", "LifecycleRejReturnOpen", "LifecycleRejNoOpenReturn", "LifecycleRejGeneric", "LifecycleRejForbidden", "LifecycleRejNoSession", "LifecycleDialogStale", "LifecycleRetryPending", "LifecycleRetryAssigning", "LifecycleRetryAttention", "LifecycleRetryExhausted", "LifecycleRetryFailed", "LifecycleExpoSectionReturns", "LifecycleReadError", "LifecycleStatePending", "LifecycleStateUnconfirmed", "LifecycleRecheck" };

    /// <summary>Registered with the Localization Table store before app first use.</summary>
    [ModuleInitializer]
    internal static void RegisterTable() => Garvora.UI.Localization.GarvoraStrings.Register(Table);

    /// <summary>Key-name constants.</summary>
    public static class Keys
    {
        /// <summary>
        /// Each constant's value equals its own name and the literal used by the matching member
        /// above. The members do not reference these constants, so the compiler does not keep the
        /// two in step.
        /// </summary>
        public const string NoOrders = "NoOrders";
        public const string Refresh = "Refresh";
        public const string Live = "Live";
        public const string Offline = "Offline";
        public const string AuthFailed = "AuthFailed";
        public const string AllLocations = "AllLocations";
        public const string FilterAll = "FilterAll";
        /// <summary>
        /// The Status and State constants are plain strings too; nothing in Keys groups them or
        /// ties them to a status value.
        /// </summary>
        public const string StatusNew = "StatusNew";
        public const string StatusInProgress = "StatusInProgress";
        public const string StatusAwaitingPickup = "StatusAwaitingPickup";
        public const string StatusPending = "StatusPending";
        public const string StatusCompleted = "StatusCompleted";
        public const string StatusCancelled = "StatusCancelled";
        public const string StatusPaid = "StatusPaid";
        public const string StatusReady = "StatusReady";
        public const string StatusDelivering = "StatusDelivering";
        public const string StatusDelivered = "StatusDelivered";
        public const string StatusMerged = "StatusMerged";
        public const string StatusAwaitingGuest = "StatusAwaitingGuest";
        public const string StatusAwaitingCourier = "StatusAwaitingCourier";
        public const string MarkAsPaid = "MarkAsPaid";
        public const string OrderNumber = "OrderNumber";
        public const string ItemsCount = "ItemsCount";
        public const string Unconfirmed = "Unconfirmed";
        public const string OrderItems = "OrderItems";
        public const string Total = "Total";
        public const string Mine = "Mine";
        public const string BrowsingNow = "BrowsingNow";
        public const string BrowsingNoTable = "BrowsingNoTable";
        public const string WaiterCalling = "WaiterCalling";
        public const string WaiterAcknowledged = "WaiterAcknowledged";
        public const string DismissWaiter = "DismissWaiter";
        public const string ErrorPrefix = "ErrorPrefix";
        public const string ErrorFailedToLoadOrder = "ErrorFailedToLoadOrder";
        public const string RefreshFailed = "RefreshFailed";
        public const string Retry = "Retry";
        public const string AddItems = "AddItems";
        public const string PayAndClose = "PayAndClose";
        public const string Settings = "Settings";
        public const string ModeMonitor = "ModeMonitor";
        public const string PaymentCash = "PaymentCash";
        public const string PaymentCardOnDelivery = "PaymentCardOnDelivery";
        public const string PaymentOnline = "PaymentOnline";
        public const string OutsideZone = "OutsideZone";
        public const string CourierNotesLabel = "CourierNotesLabel";
        public const string CustomerNotesLabel = "CustomerNotesLabel";
        public const string ScheduledForLabel = "ScheduledForLabel";
        public const string AsapLabel = "AsapLabel";
        public const string MinutesShort = "MinutesShort";
        public const string PickupSelfLabel = "PickupSelfLabel";
        public const string PhoneNewCustomer = "PhoneNewCustomer";
        public const string PhonePriorCompleted = "PhonePriorCompleted";
        public const string PhoneLifetimeSpent = "PhoneLifetimeSpent";
        public const string PhoneTotalAll = "PhoneTotalAll";
        /// <summary>
        /// StateNew here and StatusNew above are different key strings, matching the two separate
        /// lookups in the outer class.
        /// </summary>
        public const string StateNew = "StateNew";
        public const string StateAccepted = "StateAccepted";
        public const string StatePreparing = "StatePreparing";
        public const string StateReady = "StateReady";
        public const string StateServed = "StateServed";
        public const string StatePaid = "StatePaid";
        public const string StateRejected = "StateRejected";
        public const string StateCancelled = "StateCancelled";
        public const string FlashPending = "FlashPending";
        public const string FlashActionFailed = "FlashActionFailed";
        public const string FlashSentToKitchen = "FlashSentToKitchen";
        public const string FlashMarkedCompleted = "FlashMarkedCompleted";
        public const string FlashMarkedPaid = "FlashMarkedPaid";
        public const string FlashAwaitingPickup = "FlashAwaitingPickup";
        public const string FlashOrderCancelled = "FlashOrderCancelled";
        public const string FlashItemPrefix = "FlashItemPrefix";
        public const string AcceptOrder = "AcceptOrder";
        public const string RejectOrder = "RejectOrder";
        public const string CancelOrderAction = "CancelOrderAction";
        public const string DialogKeep = "DialogKeep";
        public const string ReasonLabel = "ReasonLabel";
        public const string ReasonPlaceholder = "ReasonPlaceholder";
        public const string ReasonCashierError = "ReasonCashierError";
        public const string ReasonGuestDecline = "ReasonGuestDecline";
        public const string ReasonDishDefect = "ReasonDishDefect";
        public const string ReasonLongWait = "ReasonLongWait";
        public const string ReasonTestTraining = "ReasonTestTraining";
        public const string CourierLabel = "CourierLabel";
        public const string AssignToCourier = "AssignToCourier";
        public const string ReassignCourier = "ReassignCourier";
        public const string UnassignCourier = "UnassignCourier";
        public const string FlashCourierAssigned = "FlashCourierAssigned";
        public const string FlashCourierUnassigned = "FlashCourierUnassigned";
        public const string CallReasonBill = "CallReasonBill";
        public const string CallReasonWater = "CallReasonWater";
        public const string CallReasonMenuHelp = "CallReasonMenuHelp";
        public const string CallReasonOther = "CallReasonOther";
        /// <summary>
        /// Template keys such as this one also appear as plain constants. A constant does not
        /// record which named arguments its template takes; the matching Format call shows that.
        /// </summary>
        public const string SyncedSecondsAgo = "SyncedSecondsAgo";
        public const string SyncedMinutesAgo = "SyncedMinutesAgo";
        public const string UnconfirmedOrderStatus = "UnconfirmedOrderStatus";
        public const string UnconfirmedItemStatus = "UnconfirmedItemStatus";
        public const string UnconfirmedWaiterCall = "UnconfirmedWaiterCall";
        public const string NoStaffAccess = "NoStaffAccess";
        public const string StaffAccessWarning = "StaffAccessWarning";
        public const string NoticeDismiss = "NoticeDismiss";
        public const string ToServeTitle = "ToServeTitle";
        /// <summary>
        /// Plain and template keys are mixed in this list just as they are in the members above.
        /// </summary>
        public const string ServedAction = "ServedAction";
        public const string ServeAllReady = "ServeAllReady";
        public const string ServedUndoMsg = "ServedUndoMsg";
        public const string UndoAction = "UndoAction";
        public const string ItemCancelledMsg = "ItemCancelledMsg";
        public const string StepBackAction = "StepBackAction";
        public const string MoreActions = "MoreActions";
        public const string CancelItemAction = "CancelItemAction";
        public const string ConfirmCancelCookingItem = "ConfirmCancelCookingItem";
        public const string TakeOrderAction = "TakeOrderAction";
        public const string OrderWaiterLabel = "OrderWaiterLabel";
        public const string FlashOrderTaken = "FlashOrderTaken";
        public const string GuestsLabel = "GuestsLabel";
        public const string GuestBadge = "GuestBadge";
        public const string GuestWholeTable = "GuestWholeTable";
        public const string CourseLabel = "CourseLabel";
        public const string CourseHeld = "CourseHeld";
        public const string FireCourse = "FireCourse";
        public const string FlashCourseFired = "FlashCourseFired";
        public const string FireAtAction = "FireAtAction";
        public const string FireAtSet = "FireAtSet";
        public const string FireAtTitle = "FireAtTitle";
        public const string FireAtHint = "FireAtHint";
        public const string ScheduleClear = "ScheduleClear";
        public const string ScheduleApply = "ScheduleApply";
        public const string ScheduleCancel = "ScheduleCancel";
        /// <summary>
        /// ScheduleInMinutes is the key for a template that takes n; the constant itself holds only
        /// the key name.
        /// </summary>
        public const string ScheduleInMinutes = "ScheduleInMinutes";
        public const string ScheduleTimeLabel = "ScheduleTimeLabel";
        public const string ScheduleTooSoon = "ScheduleTooSoon";
        public const string FlashFireAtSaved = "FlashFireAtSaved";
        public const string FlashScheduleCleared = "FlashScheduleCleared";
        /// <summary>
        /// KitchenReprintAction comes before KitchenReprintNote here and in AllKeys, while the
        /// outer members list the note first.
        /// </summary>
        public const string KitchenReprintAction = "KitchenReprintAction";
        public const string KitchenReprintNote = "KitchenReprintNote";
        public const string FlashKitchenReprint = "FlashKitchenReprint";
        public const string TableScheduleAction = "TableScheduleAction";
        public const string TableScheduleSet = "TableScheduleSet";
        public const string TableScheduleTitle = "TableScheduleTitle";
        public const string TableScheduleHint = "TableScheduleHint";
        public const string FlashTableScheduled = "FlashTableScheduled";
        public const string CourseWaitBadge = "CourseWaitBadge";
        public const string CourseFireWaiting = "CourseFireWaiting";
        public const string PrepAhead = "PrepAhead";
        public const string PrepAheadSent = "PrepAheadSent";
        /// <summary>
        /// PrepBadge follows PrepAheadSent here, matching the order of the outer members and
        /// AllKeys.
        /// </summary>
        public const string PrepBadge = "PrepBadge";
        public const string BillCodeCaption = "BillCodeCaption";
        public const string BillScanNotFound = "BillScanNotFound";
        public const string BillScanClosed = "BillScanClosed";
        public const string BillScanAlreadyOpen = "BillScanAlreadyOpen";
        public const string BillScanOpened = "BillScanOpened";
        public const string BillScanMergeAsk = "BillScanMergeAsk";
        public const string BillScanMergeOk = "BillScanMergeOk";
        public const string BillScanOpenInstead = "BillScanOpenInstead";
        public const string BillScanMerged = "BillScanMerged";
        public const string BillScanTicketBusy = "BillScanTicketBusy";
        public const string OpenBillsTitle = "OpenBillsTitle";
        public const string OpenBillsMenu = "OpenBillsMenu";
        public const string OpenBillsEmpty = "OpenBillsEmpty";
        public const string BillKindLabel = "BillKindLabel";
        public const string BillKindDineIn = "BillKindDineIn";
        public const string BillKindTakeout = "BillKindTakeout";
        public const string BillKindDelivery = "BillKindDelivery";
        public const string BillKindOnline = "BillKindOnline";
        public const string LifecycleStatusReturning = "LifecycleStatusReturning";
        public const string LifecycleSectionReturning = "LifecycleSectionReturning";
        public const string LifecycleBadgeUnavailable = "LifecycleBadgeUnavailable";
        public const string LifecycleBadgeOverdue = "LifecycleBadgeOverdue";
        public const string LifecycleBtnReturnToVenue = "LifecycleBtnReturnToVenue";
        public const string LifecycleBtnRetryDelivery = "LifecycleBtnRetryDelivery";
        public const string LifecycleBtnReceiveReturn = "LifecycleBtnReceiveReturn";
        /// <summary>
        /// LifecycleDispUnavailable names a template with reason and time placeholders; callers
        /// that format it by key must supply both names.
        /// </summary>
        public const string LifecycleDispUnavailable = "LifecycleDispUnavailable";
        public const string LifecycleDispOverdue = "LifecycleDispOverdue";
        public const string LifecycleReturningWith = "LifecycleReturningWith";
        public const string LifecycleCancelledReturn = "LifecycleCancelledReturn";
        public const string LifecycleSelfReceive = "LifecycleSelfReceive";
        public const string LifecycleReceiveTitle = "LifecycleReceiveTitle";
        public const string LifecycleReceiveMessage = "LifecycleReceiveMessage";
        public const string LifecycleReceiveMessageCancelled = "LifecycleReceiveMessageCancelled";
        public const string LifecycleModalReturnTitle = "LifecycleModalReturnTitle";
        public const string LifecycleModalReturnHint = "LifecycleModalReturnHint";
        public const string LifecycleReasonLabel = "LifecycleReasonLabel";
        public const string LifecycleNoteLabel = "LifecycleNoteLabel";
        public const string LifecycleReasonNoAnswer = "LifecycleReasonNoAnswer";
        public const string LifecycleReasonWrongAddress = "LifecycleReasonWrongAddress";
        public const string LifecycleReasonRefused = "LifecycleReasonRefused";
        public const string LifecycleReasonAccessDenied = "LifecycleReasonAccessDenied";
        public const string LifecycleReasonOther = "LifecycleReasonOther";
        public const string LifecycleReasonCustomerUnavailable = "LifecycleReasonCustomerUnavailable";
        public const string LifecycleReasonCourierIssue = "LifecycleReasonCourierIssue";
        public const string LifecycleReasonDispatcher = "LifecycleReasonDispatcher";
        public const string LifecycleReasonOrderCancelled = "LifecycleReasonOrderCancelled";
        public const string LifecycleRejStale = "LifecycleRejStale";
        public const string LifecycleRejClosed = "LifecycleRejClosed";
        public const string LifecycleRejAttemptOpen = "LifecycleRejAttemptOpen";
        public const string LifecycleRejNoOpenAttempt = "LifecycleRejNoOpenAttempt";
        public const string LifecycleRejReturnOpen = "LifecycleRejReturnOpen";
        public const string LifecycleRejNoOpenReturn = "LifecycleRejNoOpenReturn";
        public const string LifecycleRejGeneric = "LifecycleRejGeneric";
        public const string LifecycleRejForbidden = "LifecycleRejForbidden";
        public const string LifecycleRejNoSession = "LifecycleRejNoSession";
        public const string LifecycleDialogStale = "LifecycleDialogStale";
        /// <summary>
        /// LifecycleRetryPending names the template that RetryBanner fills with n, max and time;
        /// those three placeholder names come from the parameter names of the outer method.
        /// </summary>
        public const string LifecycleRetryPending = "LifecycleRetryPending";
        public const string LifecycleRetryAssigning = "LifecycleRetryAssigning";
        public const string LifecycleRetryAttention = "LifecycleRetryAttention";
        public const string LifecycleRetryExhausted = "LifecycleRetryExhausted";
        public const string LifecycleRetryFailed = "LifecycleRetryFailed";
        public const string LifecycleExpoSectionReturns = "LifecycleExpoSectionReturns";
        public const string LifecycleReadError = "LifecycleReadError";
        public const string LifecycleStatePending = "LifecycleStatePending";
        public const string LifecycleStateUnconfirmed = "LifecycleStateUnconfirmed";
        /// <summary>
        /// LifecycleRecheck is the last constant and matches the last entry of AllKeys.
        /// </summary>
        public const string LifecycleRecheck = "LifecycleRecheck";
    }
}
