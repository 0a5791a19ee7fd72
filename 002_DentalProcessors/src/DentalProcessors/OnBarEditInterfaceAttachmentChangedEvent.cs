/*
 * Callback for a bar edit part's attachment change; the nullable flag is named true for added and
 * false for removed.
 */
using DentalData;

namespace DentalProcessors;

public delegate void OnBarEditInterfaceAttachmentChangedEvent(ToothPart editInterface, ToothPart attachment, bool? added_if_true_removed_if_false);
