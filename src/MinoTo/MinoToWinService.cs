/*
 * Windows service wrapper whose start and stop only drive the MyLoggerManager it creates;
 * StartFromConsoleApp runs the same start path without the service controller.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;

namespace MinoTo  {
		public class MinoToWinService : System.ServiceProcess.ServiceBase {
			public MyLoggerManager loggerManager;

			private System.ComponentModel.Container components;
			
			public MinoToWinService() {
				// Set only after the manager has been built, so a failure in InitializeComponent
				// or the manager's constructor disposes the service before the exception
				// propagates.
				bool bDisposeOnQuit = false;

				try
				{

					InitializeComponent();

					loggerManager = new MyLoggerManager();
					bDisposeOnQuit = true;

				}

				finally
				{
					if (! bDisposeOnQuit){
						base.Dispose(true);
					}


				}
				
			}
			
			public void StartFromConsoleApp (string[] args){
				OnStart(args);
			}
			
			private void disposeAll()
			{
				if(this.components != null)
				{
					this.components.Dispose();
				}
			}
			
			protected override void OnStart(string[] args) {
				// Start and Stop only set or reset the manager's event; the manager's threads keep
				// running either way.
				loggerManager.Start();
			}
			
			protected override void OnStop() {
				loggerManager.Stop();
			}
			
			/// <summary> 
			/// Required method for Designer support - do not modify 
			/// the contents of this method with the code editor.
			/// </summary>
			private void InitializeComponent()
			{
				this.components = new System.ComponentModel.Container();
				// 
				// MinoToWinService
				// 
				this.CanStop = true;
				this.CanPauseAndContinue = true;
				this.AutoLog = true;
				this.ServiceName = "MinoToWinService";
			}
			
			/// <summary> 
			/// Clean up any resources being used.
			/// </summary>
			protected override void Dispose(bool isDisposing)
			{
				if(isDisposing)
				{
					try
					{
						disposeAll();
					}
					finally
					{
						base.Dispose(isDisposing);
					}
				}
				else
				{
					base.Dispose(isDisposing);
				}
			}
			
		}
}
