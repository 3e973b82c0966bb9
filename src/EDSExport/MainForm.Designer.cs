using System.Collections.Generic;

namespace EDSExport
{
    using System;

    public partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.devicesCB = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.appCB = new System.Windows.Forms.ComboBox();
            this.copyToDeviceBtn = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.refreshContainers = new System.Windows.Forms.Button();
            this.deleteExportBtn = new System.Windows.Forms.Button();
            this.logTB = new System.Windows.Forms.TextBox();
            this.containerCB = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.passwordTB = new System.Windows.Forms.TextBox();
            this.showPasswordCB = new System.Windows.Forms.CheckBox();
            this.exportToFileBtn = new System.Windows.Forms.Button();
            this.importFromFileBtn = new System.Windows.Forms.Button();
            this.exportFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.importFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.newContainerTB = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.pinTB = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            this.devicesCB.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.devicesCB.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.devicesCB.FormattingEnabled = true;
            this.devicesCB.Location = new System.Drawing.Point(102, 12);
            this.devicesCB.Name = "devicesCB";
            this.devicesCB.Size = new System.Drawing.Size(607, 21);
            this.devicesCB.TabIndex = 0;
            this.devicesCB.SelectedIndexChanged += new System.EventHandler(this.devicesCB_SelectedIndexChanged);
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(73, 15);
            this.label1.TabIndex = 1;
            this.label1.Text = "Устройство:";
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.label2.Location = new System.Drawing.Point(12, 44);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(84, 15);
            this.label2.TabIndex = 2;
            this.label2.Text = "Приложение:";
            this.appCB.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.appCB.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.appCB.FormattingEnabled = true;
            this.appCB.Location = new System.Drawing.Point(102, 42);
            this.appCB.Name = "appCB";
            this.appCB.Size = new System.Drawing.Size(607, 21);
            this.appCB.TabIndex = 1;
            this.appCB.SelectedIndexChanged += new System.EventHandler(this.AppCB_SelectedIndexChanged);
            this.copyToDeviceBtn.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.copyToDeviceBtn.Location = new System.Drawing.Point(15, 125);
            this.copyToDeviceBtn.Name = "copyToDeviceBtn";
            this.copyToDeviceBtn.Size = new System.Drawing.Size(207, 27);
            this.copyToDeviceBtn.TabIndex = 3;
            this.copyToDeviceBtn.Text = "Экспортировать на устройство";
            this.copyToDeviceBtn.UseVisualStyleBackColor = true;
            this.copyToDeviceBtn.Click += new System.EventHandler(this.CopyToDeviceBtn_Click);
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.label3.Location = new System.Drawing.Point(12, 73);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(71, 15);
            this.label3.TabIndex = 5;
            this.label3.Text = "Контейнер:";
            this.refreshContainers.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.refreshContainers.Location = new System.Drawing.Point(629, 71);
            this.refreshContainers.Name = "refreshContainers";
            this.refreshContainers.Size = new System.Drawing.Size(80, 23);
            this.refreshContainers.TabIndex = 7;
            this.refreshContainers.Text = "Обновить";
            this.refreshContainers.UseVisualStyleBackColor = true;
            this.refreshContainers.Click += new System.EventHandler(this.RefreshContainers_Click);
            this.deleteExportBtn.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.deleteExportBtn.Location = new System.Drawing.Point(228, 125);
            this.deleteExportBtn.Name = "deleteExportBtn";
            this.deleteExportBtn.Size = new System.Drawing.Size(207, 27);
            this.deleteExportBtn.TabIndex = 12;
            this.deleteExportBtn.Text = "Удалить экспорт на устройстве";
            this.deleteExportBtn.UseVisualStyleBackColor = true;
            this.deleteExportBtn.Click += new System.EventHandler(this.DeleteExportBtn_Click);
            this.logTB.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.logTB.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.logTB.Location = new System.Drawing.Point(15, 198);
            this.logTB.Multiline = true;
            this.logTB.Name = "logTB";
            this.logTB.ReadOnly = true;
            this.logTB.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.logTB.Size = new System.Drawing.Size(694, 202);
            this.logTB.TabIndex = 14;
            this.containerCB.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.containerCB.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.containerCB.FormattingEnabled = true;
            this.containerCB.Location = new System.Drawing.Point(102, 72);
            this.containerCB.Name = "containerCB";
            this.containerCB.Size = new System.Drawing.Size(521, 21);
            this.containerCB.TabIndex = 15;
            this.containerCB.SelectedIndexChanged += new System.EventHandler(this.ContainerCB_SelectedIndexChanged);
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.label4.Location = new System.Drawing.Point(12, 100);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(54, 15);
            this.label4.TabIndex = 16;
            this.label4.Text = "Пароль:";
            this.passwordTB.Location = new System.Drawing.Point(102, 99);
            this.passwordTB.Name = "passwordTB";
            this.passwordTB.PasswordChar = '●';
            this.passwordTB.Size = new System.Drawing.Size(521, 20);
            this.passwordTB.TabIndex = 17;
            this.showPasswordCB.AutoSize = true;
            this.showPasswordCB.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.showPasswordCB.Location = new System.Drawing.Point(629, 100);
            this.showPasswordCB.Name = "showPasswordCB";
            this.showPasswordCB.Size = new System.Drawing.Size(80, 19);
            this.showPasswordCB.TabIndex = 18;
            this.showPasswordCB.Text = "Показать";
            this.showPasswordCB.UseVisualStyleBackColor = true;
            this.showPasswordCB.CheckedChanged += new System.EventHandler(this.ShowPasswordCB_CheckedChanged);
            this.exportToFileBtn.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.exportToFileBtn.Location = new System.Drawing.Point(442, 125);
            this.exportToFileBtn.Name = "exportToFileBtn";
            this.exportToFileBtn.Size = new System.Drawing.Size(267, 27);
            this.exportToFileBtn.TabIndex = 19;
            this.exportToFileBtn.Text = "Экспортировать в файл...";
            this.exportToFileBtn.UseVisualStyleBackColor = true;
            this.exportToFileBtn.Click += new System.EventHandler(this.ExportToFileBtn_Click);
            this.importFromFileBtn.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.importFromFileBtn.Location = new System.Drawing.Point(442, 160);
            this.importFromFileBtn.Name = "importFromFileBtn";
            this.importFromFileBtn.Size = new System.Drawing.Size(267, 23);
            this.importFromFileBtn.TabIndex = 20;
            this.importFromFileBtn.Text = "Импортировать из файла...";
            this.importFromFileBtn.UseVisualStyleBackColor = true;
            this.importFromFileBtn.Click += new System.EventHandler(this.ImportFromFileBtn_Click);
            this.exportFileDialog.FileName = "cspexport";
            this.importFileDialog.FileName = "cspexport";
            this.newContainerTB.Location = new System.Drawing.Point(129, 162);
            this.newContainerTB.Name = "newContainerTB";
            this.newContainerTB.Size = new System.Drawing.Size(187, 20);
            this.newContainerTB.TabIndex = 22;
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.label5.Location = new System.Drawing.Point(12, 163);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(111, 15);
            this.label5.TabIndex = 21;
            this.label5.Text = "Новый контейнер:";
            this.pinTB.Location = new System.Drawing.Point(361, 162);
            this.pinTB.Name = "pinTB";
            this.pinTB.PasswordChar = '●';
            this.pinTB.Size = new System.Drawing.Size(73, 20);
            this.pinTB.TabIndex = 24;
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            this.label6.Location = new System.Drawing.Point(322, 163);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(33, 15);
            this.label6.TabIndex = 23;
            this.label6.Text = "Пин:";
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(721, 408);
            this.Controls.Add(this.pinTB);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.newContainerTB);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.importFromFileBtn);
            this.Controls.Add(this.exportToFileBtn);
            this.Controls.Add(this.showPasswordCB);
            this.Controls.Add(this.passwordTB);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.containerCB);
            this.Controls.Add(this.logTB);
            this.Controls.Add(this.deleteExportBtn);
            this.Controls.Add(this.refreshContainers);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.copyToDeviceBtn);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.appCB);
            this.Controls.Add(this.devicesCB);
            this.MinimumSize = new System.Drawing.Size(737, 447);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Экспорт ЭП";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private Job _job;

        private Dictionary<string, object> _appsList = new Dictionary<string, object>();

        private DeviceManager _deviceManager;

        private IntPtr _currentDevice = IntPtr.Zero;
        private string _currentApp = "";
        private string _findApp = "";
        private string _filterApp = "";
        private string _currentContainer = "";

        private readonly Dictionary<string, string> _containers = new Dictionary<string, string>();

        private System.Windows.Forms.ComboBox devicesCB;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox appCB;
        private System.Windows.Forms.Button copyToDeviceBtn;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button refreshContainers;
        private System.Windows.Forms.Button deleteExportBtn;
        private System.Windows.Forms.TextBox logTB;
        private System.Windows.Forms.ComboBox containerCB;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox passwordTB;
        private System.Windows.Forms.CheckBox showPasswordCB;
        private System.Windows.Forms.Button exportToFileBtn;
        private System.Windows.Forms.Button importFromFileBtn;
        private System.Windows.Forms.SaveFileDialog exportFileDialog;
        private System.Windows.Forms.OpenFileDialog importFileDialog;
        private System.Windows.Forms.TextBox newContainerTB;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox pinTB;
        private System.Windows.Forms.Label label6;
        private IntPtr _cachedFailedPairingHandle = IntPtr.Zero;
    }
}
