/*
 * Settings page with a single folder field for the local storage database. The constructor shows
 * the saved data folder, or the internal database data directory when none is saved. The field's
 * button opens a folder browser that starts at the current text. SaveConfig compares the field
 * with the saved folder ignoring case, and when they differ it stores the field as the new folder
 * and tells the user the connection must be restarted.
 */
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using Quest.Toad.Controls;
using Quest.Toad.Gui.Confirmations;
using Quest.Toad.Map;
using Quest.Toad.Processing;
using Quest.Toad.QueryBuilder;
using Quest.Toad.Settings;
using Quest.Toad.UI;
using Quest.Toad.Util;

namespace Quest.Toad.LocalDB.Settings
{
    public class LocalDBConfigControl : ConfigControl
    {
        private DevExpress.XtraEditors.GroupControl groupControlLocalDB;
        private DevExpress.XtraLayout.LayoutControl layoutControl1;
        private DevExpress.XtraLayout.LayoutControlGroup layoutControlGroup1;
        private DevExpress.XtraEditors.ButtonEdit buttonEditLocalDBFolder;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItemLocalDBFolder;
        private DevExpress.XtraEditors.LabelControl labelControl1;
        private DevExpress.XtraLayout.LayoutControlItem layoutControlItem1;
        private System.ComponentModel.IContainer components;

        public LocalDBConfigControl()
            : base()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
            
            buttonEditLocalDBFolder.Text = Global.Settings.DataHubDataFolder;
            if (string.IsNullOrEmpty(buttonEditLocalDBFolder.Text))
            {
                buttonEditLocalDBFolder.Text = ProductIdentity.Instance.InternalDatabaseDataDirectory;
            }
        }

        /// <summary>
        /// Cancelling the dialog keeps the current text.
        /// </summary>
        private void buttonEditLocalDBFolder_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = Global.GetString(typeof(LocalDBConfigControl), "Select a folder for the Local Storage database");
                dialog.SelectedPath = this.buttonEditLocalDBFolder.Text;

                if (dialog.ShowDialog(Global.MainForm) == DialogResult.OK)
                {
                    this.buttonEditLocalDBFolder.Text = dialog.SelectedPath;
                }
            }
        }

        public override void SaveConfig()
        {
            using (new Busy())
            {
                // A change of letter case alone is treated as no change. A real change goes to
                // NewDataHubDataFolder, while DataHubDataFolder keeps its old value.
                if (!string.Equals(Global.Settings.DataHubDataFolder, this.buttonEditLocalDBFolder.Text,
                                                           System.StringComparison.
                                                               InvariantCultureIgnoreCase))
                {
                    Global.Settings.NewDataHubDataFolder = this.buttonEditLocalDBFolder.Text;
                    ConfirmationForm.Show(Global.GetString(typeof(LocalDBConfigControl), "You must restart the Local Storage connection to make this change."));
                }
            }

        }

        /// <summary>
        /// Disposes the designer's component container before the base control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LocalDBConfigControl));
            this.groupControlLocalDB = new DevExpress.XtraEditors.GroupControl();
            this.layoutControl1 = new DevExpress.XtraLayout.LayoutControl();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.buttonEditLocalDBFolder = new DevExpress.XtraEditors.ButtonEdit();
            this.layoutControlGroup1 = new DevExpress.XtraLayout.LayoutControlGroup();
            this.layoutControlItemLocalDBFolder = new DevExpress.XtraLayout.LayoutControlItem();
            this.layoutControlItem1 = new DevExpress.XtraLayout.LayoutControlItem();
            ((System.ComponentModel.ISupportInitialize)(this.groupControlLocalDB)).BeginInit();
            this.groupControlLocalDB.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).BeginInit();
            this.layoutControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.buttonEditLocalDBFolder.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemLocalDBFolder)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).BeginInit();
            this.SuspendLayout();
            // 
            // groupControlLocalDB
            // 
            this.groupControlLocalDB.Controls.Add(this.layoutControl1);
            this.groupControlLocalDB.Dock = System.Windows.Forms.DockStyle.Fill;
            this.helpTopicProvider.SetHelpFile(this.groupControlLocalDB, "");
            this.helpTopicProvider.SetHelpTopic(this.groupControlLocalDB, "");
            this.groupControlLocalDB.Location = new System.Drawing.Point(10, 5);
            this.groupControlLocalDB.Name = "groupControlLocalDB";
            this.groupControlLocalDB.Size = new System.Drawing.Size(580, 385);
            this.groupControlLocalDB.TabIndex = 0;
            this.groupControlLocalDB.Text = "Local Storage";
            // 
            // layoutControl1
            // 
            this.layoutControl1.Controls.Add(this.labelControl1);
            this.layoutControl1.Controls.Add(this.buttonEditLocalDBFolder);
            this.layoutControl1.Dock = System.Windows.Forms.DockStyle.Top;
            this.globalImageListManager.SetGlobalImages(this.layoutControl1, null);
            this.helpTopicProvider.SetHelpFile(this.layoutControl1, "");
            this.helpTopicProvider.SetHelpTopic(this.layoutControl1, "");
            this.layoutControl1.Location = new System.Drawing.Point(2, 22);
            this.layoutControl1.Name = "layoutControl1";
            this.layoutControl1.Root = this.layoutControlGroup1;
            this.layoutControl1.Size = new System.Drawing.Size(576, 120);
            this.layoutControl1.TabIndex = 0;
            this.layoutControl1.Text = "layoutControl1";
            // 
            // labelControl1
            // 
            this.labelControl1.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.helpTopicProvider.SetHelpFile(this.labelControl1, "");
            this.helpTopicProvider.SetHelpTopic(this.labelControl1, "");
            this.labelControl1.Location = new System.Drawing.Point(12, 12);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new System.Drawing.Size(552, 39);
            this.labelControl1.StyleController = this.layoutControl1;
            this.labelControl1.TabIndex = 5;
            this.labelControl1.Text = resources.GetString("labelControl1.Text");
            // 
            // buttonEditLocalDBFolder
            // 
            this.helpTopicProvider.SetHelpFile(this.buttonEditLocalDBFolder, "");
            this.helpTopicProvider.SetHelpTopic(this.buttonEditLocalDBFolder, "");
            this.buttonEditLocalDBFolder.Location = new System.Drawing.Point(50, 55);
            this.buttonEditLocalDBFolder.Name = "buttonEditLocalDBFolder";
            this.buttonEditLocalDBFolder.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.buttonEditLocalDBFolder.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            this.buttonEditLocalDBFolder.Size = new System.Drawing.Size(514, 20);
            this.buttonEditLocalDBFolder.StyleController = this.layoutControl1;
            this.buttonEditLocalDBFolder.TabIndex = 4;
            this.buttonEditLocalDBFolder.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.buttonEditLocalDBFolder_ButtonClick);
            // 
            // layoutControlGroup1
            // 
            this.layoutControlGroup1.CustomizationFormText = "layoutControlGroup1";
            this.layoutControlGroup1.EnableIndentsWithoutBorders = DevExpress.Utils.DefaultBoolean.True;
            this.layoutControlGroup1.GroupBordersVisible = false;
            this.layoutControlGroup1.Items.AddRange(new DevExpress.XtraLayout.BaseLayoutItem[] {
            this.layoutControlItemLocalDBFolder,
            this.layoutControlItem1});
            this.layoutControlGroup1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlGroup1.Name = "layoutControlGroup1";
            this.layoutControlGroup1.Size = new System.Drawing.Size(576, 120);
            this.layoutControlGroup1.Spacing = new DevExpress.XtraLayout.Utils.Padding(0, 0, 0, 0);
            this.layoutControlGroup1.Text = "layoutControlGroup1";
            this.layoutControlGroup1.TextVisible = false;
            // 
            // layoutControlItemLocalDBFolder
            // 
            this.layoutControlItemLocalDBFolder.Control = this.buttonEditLocalDBFolder;
            this.layoutControlItemLocalDBFolder.CustomizationFormText = "&Folder:";
            this.globalImageListManager.SetGlobalImages(this.layoutControlItemLocalDBFolder, null);
            this.layoutControlItemLocalDBFolder.Location = new System.Drawing.Point(0, 43);
            this.layoutControlItemLocalDBFolder.Name = "layoutControlItemLocalDBFolder";
            this.layoutControlItemLocalDBFolder.Size = new System.Drawing.Size(556, 57);
            this.layoutControlItemLocalDBFolder.Text = "&Folder:";
            this.layoutControlItemLocalDBFolder.TextSize = new System.Drawing.Size(34, 13);
            // 
            // layoutControlItem1
            // 
            this.layoutControlItem1.Control = this.labelControl1;
            this.layoutControlItem1.CustomizationFormText = "layoutControlItem1";
            this.globalImageListManager.SetGlobalImages(this.layoutControlItem1, null);
            this.layoutControlItem1.Location = new System.Drawing.Point(0, 0);
            this.layoutControlItem1.Name = "layoutControlItem1";
            this.layoutControlItem1.Size = new System.Drawing.Size(556, 43);
            this.layoutControlItem1.Text = "layoutControlItem1";
            this.layoutControlItem1.TextSize = new System.Drawing.Size(0, 0);
            this.layoutControlItem1.TextToControlDistance = 0;
            this.layoutControlItem1.TextVisible = false;
            // 
            // LocalDBConfigControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupControlLocalDB);
            this.helpTopicProvider.SetHelpFile(this, "");
            this.helpTopicProvider.SetHelpTopic(this, "");
            this.Name = "LocalDBConfigControl";
            this.Padding = new System.Windows.Forms.Padding(10, 5, 10, 10);
            ((System.ComponentModel.ISupportInitialize)(this.groupControlLocalDB)).EndInit();
            this.groupControlLocalDB.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.layoutControl1)).EndInit();
            this.layoutControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.buttonEditLocalDBFolder.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlGroup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItemLocalDBFolder)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.layoutControlItem1)).EndInit();
            this.ResumeLayout(false);

		}
		#endregion
    }
}
