/*
 * Applies values and events sent by the client's dialog view to the controls registered in
 * Utils.controls, keyed by numeric id. onJSEvent writes values, then selections, then dispatches
 * the event; if the owning form then has a DialogResult, it closes the view and runs the form's
 * callback. onDialogClosed drops the closed ids from both registries and runs one form's callback,
 * with Cancel as the default result.
 */
using ESSInterfaces;

namespace PelneLin
{
    public class DialogController : ESSInterfaces.IDialogController
    {
        public async Task onJSEvent(string idStr, string eventType, Dictionary<string, string> controlValues)
        {
            // Keys without ".sel" are plain control ids, and their values are all applied before
            // any selection.
            foreach (KeyValuePair<string, string> p in controlValues.Where(p => !p.Key.EndsWith(".sel")))
            {
                Control control = Utils.controls[int.Parse(p.Key)];
                control.setClientValue(p.Value);
            }
            foreach (KeyValuePair<string, string> p in controlValues.Where(p => p.Key.EndsWith(".sel")))
            {
                string[] characters = p.Value.Split(',');
                // A key "12.sel" with value "3,5" calls setClientSelection(3, 5) on control 12.
                Control control = Utils.controls[int.Parse(p.Key.Substring(0, p.Key.Length - ".sel".Length))];
                control.setClientSelection(int.Parse(characters[0]), int.Parse(characters[1]));
            }
            int id = int.Parse(idStr);
            await Utils.controls[id].dispatchJSEvent(eventType);
            // The event's control needs an entry in parentFormId, which addControl gives only to a
            // form's descendants, not to the form itself.
            Form parentForm = (Form)Utils.controls[Utils.parentFormId[id]];
            if (parentForm.DialogResult != DialogResult.None)
            {
                Utils.host.DialogView.close();
                await parentForm.callCallback(parentForm.DialogResult);
            }
        }

        public async Task onDialogClosed(List<string> ids)
        {
            Form? closedForm = null;
            foreach (var idStr in ids)
            {
                int id = int.Parse(idStr);
                if (Utils.controls.TryGetValue(id, out Control? control))
                {
                    if (control is Form form)
                    {
                        closedForm = form;
                    }
                }
                Utils.controls.Remove(id);
                Utils.parentFormId.Remove(id);
            }
            if (closedForm != null)
            {
                // Only the last Form among the ids gets its callback, and a form closed with no
                // result reports Cancel.
                await closedForm.callCallback(closedForm.DialogResult == DialogResult.None ? DialogResult.Cancel : closedForm.DialogResult);
            }
        }
    }
}
