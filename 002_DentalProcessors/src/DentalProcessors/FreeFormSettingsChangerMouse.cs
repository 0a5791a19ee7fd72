using DentalBaseDotNet;

namespace DentalProcessors
{
    /// <summary>The start of a free forming session and the choice of settings by modifier keys.</summary>
    public partial class FreeFormSettingsChanger
    {
        /// <summary>
        /// A mouse press on an object that has settings starts its free forming: the handler is told
        /// it starts, the settings for the modifier keys now down are given to the viewer, and the
        /// handler is told it has started.
        /// </summary>
        private void OnMouseDownObject(object sender, OnMouseDownObjectArgs e)
        {
            ViewerObject vobj = sender as ViewerObject;
            PerObjectFreeFormSettings ffs;
            if (!_enabled || vobj == null || !_partsToMove.TryGetValue(vobj, out ffs))
                return;
            activeFreeformingObject = vobj;
            freeFormingActive = true;
            ffs.freeFormHandler.FFStarting(vobj);
            InvokeBeforeSettingsChanged(ffs, vobj);
            ffs.freeFormHandler.FFStarted();
        }

        /// <summary>
        /// Gives the viewer the settings for the modifier keys now down (the global restrictions
        /// when they are used), after telling the listeners; an ignored key combination changes
        /// nothing.
        /// </summary>
        private void InvokeBeforeSettingsChanged(PerObjectFreeFormSettings ffs, ViewerObject vobj)
        {
            System.Windows.Forms.Keys keys = System.Windows.Forms.Control.ModifierKeys;
            bool ctrl = (keys & System.Windows.Forms.Keys.Control) != 0, shift = (keys & System.Windows.Forms.Keys.Shift) != 0;
            SelectedSettings selected = ctrl && shift ? SelectedSettings.CTRL_SHIFT : ctrl ? SelectedSettings.CTRL : shift ? SelectedSettings.SHIFT : SelectedSettings.NO_MODIFIER;
            if (_ignoredSettings.Contains(selected))
                return;
            PerObjectFreeFormSettings settings = _useGlobalRestrictions ? _globalRestrictions : ffs;
            raise_BeforeSettingsChange(vobj, settings, selected);
            _viewer.VisualizeSelectedDisabled = true;
            _viewer.FreeformSettings = settings.Get(selected);
        }
    }
}
