/*
 * Main window of a desktop video downloader. It takes one or more links with a chosen format and
 * quality, makes sure the external download components are present through ToolInstaller, then
 * runs each link in order through Downloader, feeding a progress bar, a per-link grid and a status
 * strip. The fields busy, cts, activeIndex and failedUrls are shared by the batch loop, the tool
 * update, cancellation, closing and the web bridge, and SetBusy is the single switch that locks
 * the inputs. A loopback bridge lets a paired web page read this state and start or cancel work;
 * every request is marshaled onto the UI thread through WebDispatch. Settings persist as JSON
 * under Program.Root, and each operation writes its own session log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObriTro
{
    class MainForm : Form
    {
        const string ConfigName="ajustes.json";
        /// <summary>
        /// Palette shared by every control built in Build and by the details dialog; accent marks
        /// primary buttons and completed rows.
        /// </summary>
        readonly Color bg=Color.FromArgb(12,18,29), card=Color.FromArgb(23,33,49), light=Color.FromArgb(235,242,249),
            muted=Color.FromArgb(156,174,195), accent=Color.FromArgb(48,218,179);
        TextBox links, folder; ComboBox format, quality;
        Button download, cancel, update, choose, paste, clear, openFolder, details, retry; Label stage, status, currentTitle, transfer, engine;
        ProgressBar bar; DataGridView grid; CheckBox nightly;
        /// <summary>
        /// cts exists only while an operation runs and is null otherwise, which RequestCancel
        /// relies on; activeIndex is -1 when no link is being processed.
        /// </summary>
        CancellationTokenSource cts; bool busy; int activeIndex=-1;
        /// <summary>
        /// failedUrls collects both failed links and links never reached, so the retry button can
        /// resubmit them.
        /// </summary>
        List<Uri> activeUrls=new List<Uri>(), failedUrls=new List<Uri>();
        /// <summary>
        /// recentLog is a bounded in-memory copy of the session log shown in the details dialog;
        /// logGate guards it and logPath because Log is called from background callbacks.
        /// closeAfter records that the user asked to close during an operation.
        /// </summary>
        readonly List<string> recentLog=new List<string>(); readonly object logGate=new object(); string logPath; bool closeAfter;
        /// <summary>
        /// lastSignal is refreshed by every log line and progress update; the heartbeat compares it
        /// with now to detect a stalled operation.
        /// </summary>
        DateTime lastSignal=DateTime.UtcNow; DateTime started; System.Windows.Forms.Timer heartbeat;
        string selectedFolder;

        public MainForm()
        {
            Text="ELNETRA Video Downloader"; BackColor=bg; ForeColor=light; Font=new Font("Segoe UI",10);
            StartPosition=FormStartPosition.CenterScreen; MinimumSize=new Size(850,780); Size=new Size(1040,850); AutoScaleMode=AutoScaleMode.Dpi; AutoScaleDimensions=new SizeF(96,96);
            try { Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
            Build(); LoadSettings();
            // The web bridge is created lazily in ShowWebPairing, so it is disposed only if it was
            // ever started.
            FormClosed+=delegate{if(webBridge!=null)webBridge.Dispose();};
            engine.Text=ToolInstaller.Ready ? "Componentes disponibles · listos para comprobar" : "Primera descarga: preparación automática de componentes";
            FormClosing+=HandleClosing;
            // Ticks every second but does nothing when idle; while busy it rewrites the status
            // with elapsed time.
            heartbeat=new System.Windows.Forms.Timer{Interval=1000}; heartbeat.Tick+=delegate{
                if(!busy) return; int idle=(int)(DateTime.UtcNow-lastSignal).TotalSeconds; string elapsed=(DateTime.UtcNow-started).ToString(@"hh\:mm\:ss");
                // Example: 30 s without a signal gives the "Sin nuevos datos hace 30 s" warning;
                // otherwise, with activeIndex 0 of 3 links, it shows "Enlace 1 de 3", and before
                // the first link "Preparación".
                status.Text=idle>=25 ? "En proceso · "+elapsed+" · Sin nuevos datos hace "+idle+" s. Puedes cancelar." : "En proceso · "+elapsed+" · "+(activeIndex>=0?"Enlace "+(activeIndex+1)+" de "+activeUrls.Count:"Preparación");
            }; heartbeat.Start();
        }

        /// <summary>
        /// Layout helpers that create a styled control at fixed coordinates and add it to the
        /// parent; the Resize handlers in Build later stretch the ones that must follow the window
        /// width.
        /// </summary>
        Label LabelAt(string text,int x,int y,int w,int h,bool bold,Control parent){
            Label l=new Label{Text=text,Location=new Point(x,y),Size=new Size(w,h),ForeColor=light,BackColor=Color.Transparent,Font=new Font("Segoe UI",bold?11:10,bold?FontStyle.Bold:FontStyle.Regular),AutoEllipsis=true};
            parent.Controls.Add(l); return l;
        }
        Button ButtonAt(string text,int x,int y,int w,int h,bool primary,Control parent){
            Button b=new Button{Text=text,Location=new Point(x,y),Size=new Size(w,h),FlatStyle=FlatStyle.Flat,BackColor=primary?accent:Color.FromArgb(38,53,74),ForeColor=primary?bg:light,Cursor=Cursors.Hand,UseVisualStyleBackColor=false};
            b.FlatAppearance.BorderSize=0; parent.Controls.Add(b); return b;
        }
        TextBox TextAt(int x,int y,int w,int h,Control parent,bool multi){
            TextBox t=new TextBox{Location=new Point(x,y),Size=new Size(w,h),BackColor=Color.FromArgb(10,18,30),ForeColor=light,BorderStyle=BorderStyle.FixedSingle,Multiline=multi,Font=new Font("Segoe UI",10)};
            if(multi){t.ScrollBars=ScrollBars.Vertical;t.AcceptsReturn=true;} parent.Controls.Add(t); return t;
        }
        ComboBox ComboAt(int x,int y,int w,string[] values,Control parent){
            ComboBox c=new ComboBox{Location=new Point(x,y),Size=new Size(w,30),DropDownStyle=ComboBoxStyle.DropDownList,BackColor=Color.FromArgb(38,53,74),ForeColor=light,FlatStyle=FlatStyle.Flat};
            c.Items.AddRange(values); c.SelectedIndex=0; parent.Controls.Add(c); return c;
        }

        /// <summary>
        /// Builds the window as a single-column table of seven rows: header, link input, options,
        /// action buttons, progress card, the results grid that takes the remaining height, and a
        /// footer.
        /// </summary>
        void Build()
        {
            TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24,18,24,12),ColumnCount=1,RowCount=7,BackColor=bg};
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,82)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,146)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,148));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,60)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,112)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,52));
            Controls.Add(root);

            Panel header=new Panel{Dock=DockStyle.Fill}; root.Controls.Add(header,0,0);
            Label heading=LabelAt("ELNETRA  /  VIDEO DOWNLOADER",0,0,730,37,true,header); heading.Font=new Font("Segoe UI",20,FontStyle.Bold); heading.ForeColor=accent;
            LabelAt("YouTube  ·  TikTok  ·  Facebook     |     Tus videos, en tu PC.",2,44,800,25,false,header).ForeColor=muted;

            Panel input=new Panel{Dock=DockStyle.Fill,BackColor=card,Margin=new Padding(0,0,0,12)}; root.Controls.Add(input,0,1);
            LabelAt("1   Pega el enlace del video",14,10,550,25,true,input);
            links=TextAt(14,43,700,72,input,true);
            links.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
            paste=ButtonAt("Pegar",728,43,120,33,false,input);
            clear=ButtonAt("Limpiar",728,82,120,33,false,input);
            // Keeps the link box stretched and the two buttons pinned to the right edge, since
            // they were placed at fixed x positions.
            input.Resize+=delegate{links.Width=input.ClientSize.Width-157;paste.Left=clear.Left=input.ClientSize.Width-133;};
            // Reading the clipboard can throw when another process holds it, so the failure is
            // reported and Ctrl+V suggested.
            paste.Click+=delegate{try{if(Clipboard.ContainsText())links.Text=Clipboard.GetText();}catch{MessageBox.Show(this,"No se pudo leer el portapapeles. Usa Ctrl + V.","ELNETRA");}};
            clear.Click+=delegate{links.Clear();links.Focus();};

            Panel options=new Panel{Dock=DockStyle.Fill,BackColor=card,Margin=new Padding(0,0,0,10)}; root.Controls.Add(options,0,2);
            LabelAt("2   Elige formato y calidad",14,9,350,24,true,options);
            format=ComboAt(14,39,275,new[]{"Video MP4","Video MKV (original)","Solo audio MP3"},options);
            quality=ComboAt(305,39,210,new[]{"Hasta 1080p","Hasta 720p","Hasta 480p","Calidad original"},options);
            Label qHint=LabelAt("Sin aumentar la resolución original",529,43,350,25,false,options);qHint.ForeColor=muted;
            LabelAt("Guardar en",14,83,96,24,false,options);
            folder=TextAt(112,81,590,30,options,false);folder.ReadOnly=true;
            choose=ButtonAt("Cambiar…",720,80,120,33,false,options);
            // The quality hint is hidden below 900 px wide so it does not collide with the folder
            // row.
            options.Resize+=delegate{folder.Width=options.ClientSize.Width-258;choose.Left=options.ClientSize.Width-132;qHint.Visible=options.ClientSize.Width>=900;};
            choose.Click+=delegate{using(FolderBrowserDialog d=new FolderBrowserDialog{Description="Carpeta para tus videos y audio",SelectedPath=folder.Text}) if(d.ShowDialog(this)==DialogResult.OK){folder.Text=d.SelectedPath;SaveSettings();}};
            // Quality is meaningless for the audio-only choice (index 2), so it is disabled then
            // and also whenever an operation is running.
            format.SelectedIndexChanged+=delegate{quality.Enabled=!busy&&format.SelectedIndex!=2;};

            Panel buttons=new Panel{Dock=DockStyle.Fill}; root.Controls.Add(buttons,0,3);
            download=ButtonAt("DESCARGAR",0,3,190,43,true,buttons);
            cancel=ButtonAt("Cancelar",204,3,122,43,false,buttons);cancel.Enabled=false;
            openFolder=ButtonAt("Abrir carpeta",340,3,151,43,false,buttons);
            retry=ButtonAt("Reintentar fallidos",505,3,175,43,false,buttons);retry.Enabled=false;
            download.Click+=async delegate{await StartDownloads(null);};
            // Passes a copy because StartDownloads clears failedUrls before processing the list.
            retry.Click+=async delegate{await StartDownloads(new List<Uri>(failedUrls));};
            cancel.Click+=delegate{RequestCancel();};
            openFolder.Click+=delegate{OpenDirectory(folder.Text);};

            Panel progress=new Panel{Dock=DockStyle.Fill,BackColor=card,Margin=new Padding(0,0,0,12)}; root.Controls.Add(progress,0,4);
            stage=LabelAt("Listo para descargar",14,9,860,25,true,progress);
            currentTitle=LabelAt("Pega un enlace o varios, uno por línea. Hasta 30 por lote.",14,35,860,23,false,progress);currentTitle.ForeColor=muted;
            bar=new ProgressBar{Location=new Point(14,62),Size=new Size(820,10),Style=ProgressBarStyle.Continuous}; progress.Controls.Add(bar);
            transfer=LabelAt("El porcentaje corresponde a la pista actual; audio y video pueden descargarse por separado.",14,77,880,19,false,progress); transfer.Font=new Font("Segoe UI",8.5f);transfer.ForeColor=muted;
            progress.Resize+=delegate{stage.Width=currentTitle.Width=transfer.Width=progress.ClientSize.Width-28;bar.Width=progress.ClientSize.Width-28;};

            grid=new DataGridView{Dock=DockStyle.Fill,BackgroundColor=card,BorderStyle=BorderStyle.None,ForeColor=light,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,EnableHeadersVisualStyles=false,ColumnHeadersHeight=33,ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing};
            grid.DefaultCellStyle=new DataGridViewCellStyle{BackColor=card,ForeColor=light,SelectionBackColor=Color.FromArgb(44,67,88),SelectionForeColor=light,Font=new Font("Segoe UI",9),Padding=new Padding(4)};
            grid.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(31,45,65),ForeColor=muted,Font=new Font("Segoe UI",9,FontStyle.Bold),Padding=new Padding(4)};
            grid.GridColor=Color.FromArgb(43,54,70);grid.RowTemplate.Height=32;
            // Column order matters: the code addresses cells by index 0 platform, 1 title, 2
            // state, 3 file.
            grid.Columns.Add("platform","Plataforma");grid.Columns[0].FillWeight=16;grid.Columns.Add("title","Video / enlace");grid.Columns[1].FillWeight=48;
            grid.Columns.Add("state","Estado");grid.Columns[2].FillWeight=20;grid.Columns.Add("file","Archivo");grid.Columns[3].FillWeight=16;
            grid.CellDoubleClick+=delegate(object s,DataGridViewCellEventArgs e){ShowRow(e.RowIndex);};
            root.Controls.Add(grid,0,5);

            Panel footer=new Panel{Dock=DockStyle.Fill}; root.Controls.Add(footer,0,6);
            update=ButtonAt("Actualizar motores",0,7,167,33,false,footer);
            details=ButtonAt("Detalles",177,7,91,33,false,footer);
            nightly=new CheckBox{Text="Correcciones recientes",Location=new Point(284,14),Size=new Size(220,24),ForeColor=muted,Font=new Font("Segoe UI",9)}; footer.Controls.Add(nightly);
            ToolTip tip=new ToolTip(); tip.SetToolTip(nightly,"Usa el canal nightly de yt-dlp en la siguiente preparación o actualización. Puede incluir arreglos más recientes y también regresiones.");
            Button web=ButtonAt("Conectar web",522,7,160,33,false,footer);
            web.Click+=delegate{ShowWebPairing();};
            details.Click+=delegate{ShowDetails();}; update.Click+=async delegate{await UpdateTools();};

            StatusStrip strip=new StatusStrip{BackColor=bg,ForeColor=muted,SizingGrip=false};
            ToolStripStatusLabel statusItem=new ToolStripStatusLabel("Solo contenido propio o con permiso. Sin acceso a cuentas privadas.");
            statusItem.Spring=true;statusItem.TextAlign=ContentAlignment.MiddleLeft;strip.Items.Add(statusItem);
            Controls.Add(strip);strip.BringToFront();
            // status and engine are never placed on the form; they only carry text, and their
            // TextChanged handlers forward it to the status strip.
            status=new Label();engine=new Label();
            status.TextChanged+=delegate{statusItem.Text=status.Text;};
            // While busy the strip belongs to status, so engine messages do not overwrite
            // progress.
            engine.TextChanged+=delegate{if(!busy)statusItem.Text=engine.Text;};
        }

        /// <summary>
        /// Runs an action on the UI thread: directly when already there, otherwise queued with
        /// BeginInvoke without waiting. It is skipped once the form is disposing, and
        /// InvalidOperationException from a missing handle is swallowed.
        /// </summary>
        void UI(Action action){if(IsDisposed||Disposing)return;if(InvokeRequired){try{BeginInvoke(action);}catch(InvalidOperationException){}}else action();}
        void Log(string line){
            // Removes ANSI terminal control sequences (ESC [ ... final byte) that tool output may
            // carry, so the log and dialog show plain text.
            string safe=Regex.Replace(line??"","\x1B\\[[0-?]*[ -/]*[@-~]","");
            if(safe.Length>8000)safe=safe.Substring(0,8000);
            // Bounded to about 900 lines: when the 901st entry arrives the oldest 100 are dropped,
            // leaving 801. The file copy is unbounded and gets a full ISO timestamp; file errors
            // are ignored so logging never stops an operation.
            lock(logGate){recentLog.Add(DateTime.Now.ToString("HH:mm:ss")+" "+safe);if(recentLog.Count>900)recentLog.RemoveRange(0,100);try{if(logPath!=null)File.AppendAllText(logPath,DateTime.Now.ToString("O")+" "+safe+Environment.NewLine,Encoding.UTF8);}catch{}}
            // Any log line counts as activity for the heartbeat's idle counter.
            lastSignal=DateTime.UtcNow;
        }
        /// <summary>
        /// Starts a fresh in-memory log and a new file named to the millisecond, so each operation
        /// gets its own session file; it is called at the start of each batch and each tool update.
        /// </summary>
        void NewLog(){lock(logGate){recentLog.Clear();logPath=Path.Combine(Program.Logs,"sesion_"+DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")+".txt");}Log("ELNETRA Video Downloader 1.0.0 | "+Environment.OSVersion+" | 64-bit="+Environment.Is64BitProcess);}
        /// <summary>
        /// Central lock for the inputs: everything editable is disabled while busy, Cancel is
        /// enabled only while busy, and Retry only when idle with failed links. Entering busy
        /// resets both timers used by the heartbeat.
        /// </summary>
        void SetBusy(bool value){busy=value;download.Enabled=paste.Enabled=clear.Enabled=links.Enabled=format.Enabled=choose.Enabled=update.Enabled=nightly.Enabled=!value;quality.Enabled=!value&&format.SelectedIndex!=2;cancel.Enabled=value;retry.Enabled=!value&&failedUrls.Count>0;if(value)started=lastSignal=DateTime.UtcNow;}
        void SetProgress(string text,int percent,string detail){
            stage.Text=text;if(detail!=null)transfer.Text=detail;lastSignal=DateTime.UtcNow;
            // A negative percent switches the bar to marquee for steps with no measurable
            // progress; other values are clamped, so 150 shows as 100 and -0 stays 0.
            if(percent<0){bar.Style=ProgressBarStyle.Marquee;bar.MarqueeAnimationSpeed=32;}else{bar.Style=ProgressBarStyle.Continuous;bar.Value=Math.Max(0,Math.Min(100,percent));}
        }
        /// <summary>
        /// Adapts installer progress reports, which may come from a worker thread, to the progress
        /// card through UI.
        /// </summary>
        void ToolReport(ToolProgress p){UI(delegate{SetProgress(p.Text,p.Percent,"Preparación local · los componentes se guardan para las siguientes descargas");});}

        bool ConfirmComponents(bool updating){
            // The first-use prompt is skipped when components are already present; an explicit
            // update always asks.
            if(!updating&&ToolInstaller.Ready)return true;
            string msg=(updating?"Se actualizarán los motores de descarga, audio/video y YouTube.":"En el primer uso se descargarán los componentes necesarios: yt-dlp, FFmpeg/FFprobe y Deno.")+
            "\n\nSe obtienen de sus repositorios oficiales y de gyan.dev, un proveedor enlazado por FFmpeg. Puede requerir cientos de MB y conexión a internet.\n\nSe guardan solo en tu perfil de Windows. No se modifica el inicio de Windows ni se solicitan contraseñas.\n\n¿Continuar?";
            return MessageBox.Show(this,msg,"Preparar ELNETRA Video Downloader",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes;
        }

        /// <summary>
        /// Runs one batch: retryList is used as given, otherwise the link box is parsed. After the
        /// folder is checked, links are processed strictly one at a time and every outcome is
        /// recorded on its grid row.
        /// </summary>
        async Task StartDownloads(List<Uri> retryList)
        {
            // Ignores clicks and web requests while another operation holds the window.
            if(busy) return;
            // An empty list ends silently; a parse exception is shown to the user using its own
            // message.
            List<Uri> urls; try{urls=retryList??Logic.ParseUrls(links.Text);if(urls.Count==0)return;}catch(Exception e){MessageBox.Show(this,e.Message,"Revisa el enlace",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
            if(!ConfirmComponents(false))return;
            // Captures the folder once so every link in the batch goes to the same place even if
            // the setting changes.
            selectedFolder=folder.Text;
            // Creates and deletes a uniquely named probe file to prove write access before
            // anything is downloaded.
            try{Directory.CreateDirectory(selectedFolder);string probe=Path.Combine(selectedFolder,".elnetra-prueba-"+Guid.NewGuid().ToString("N"));using(FileStream f=File.Create(probe)){}File.Delete(probe);}
            catch(Exception e){MessageBox.Show(this,"No se puede escribir en esa carpeta.\n\n"+e.Message,"Cambia la carpeta");return;}
            // maxHeights is indexed by the quality item: "Hasta 720p" (index 1) yields 720, and
            // "Calidad original" (index 3) passes 0.
            int mode=format.SelectedIndex;int[] maxHeights={1080,720,480,0};int maxHeight=maxHeights[quality.SelectedIndex];bool useNightly=nightly.Checked;SaveSettings();
            // One grid row per link in the same order, so a row index equals the index into urls;
            // the finally block depends on this.
            activeUrls=urls;failedUrls.Clear();activeIndex=-1;grid.Rows.Clear();foreach(Uri u in urls)grid.Rows.Add(Logic.Platform(u),u.AbsoluteUri,"En cola","");
            cts=new CancellationTokenSource();NewLog();SetBusy(true);int ok=0,bad=0;
            bool canceled=false;
            try{
                // The component check runs on a pool thread so the window stays responsive; the
                // first argument is false here and true in UpdateTools.
                using(ToolInstaller tools=new ToolInstaller(ToolReport)) await Task.Run(async()=>await tools.Ensure(false,useNightly,cts.Token).ConfigureAwait(false));
                for(int i=0;i<urls.Count;i++){
                    // Cancellation is checked between links; row is a per-iteration copy so each
                    // progress callback keeps its own row.
                    cts.Token.ThrowIfCancellationRequested();activeIndex=i;int row=i;
                    grid.Rows[row].Cells[2].Value="Analizando";grid.ClearSelection();grid.Rows[row].Selected=true;
                    SetProgress("Conectando con "+Logic.Platform(urls[i]),-1,"Leyendo información pública del video");currentTitle.Text=urls[i].AbsoluteUri;
                    DownloadResult result;
                    // Progress may arrive on another thread; the guard drops reports that land
                    // after the batch ended or after the loop moved to the next row, so a late
                    // update cannot overwrite another row.
                    try{result=await Downloader.Run(urls[i],selectedFolder,mode,maxHeight,delegate(DownloadProgress p){UI(delegate{if(!busy||row!=activeIndex)return;SetProgress(p.Stage,p.Percent,p.Detail);if(!string.IsNullOrEmpty(p.Title)){currentTitle.Text=p.Title;grid.Rows[row].Cells[1].Value=p.Title;}grid.Rows[row].Cells[2].Value=p.Percent>=0?p.Percent+"% (pista)":p.Stage;});},Log,cts.Token);}
                    catch(OperationCanceledException){throw;}catch(Exception e){Log(e.ToString());result=new DownloadResult{Error=e.Message};}
                    // A non-null Tag marks the row as finished; ShowRow reads it and the finally
                    // block uses its absence to find unreached rows.
                    grid.Rows[row].Tag=result;
                    // The history line is appended per completed file, and a failed write is
                    // ignored so it cannot turn a finished download into an error.
                    if(result.Success){ok++;grid.Rows[row].Cells[2].Value="Completado";grid.Rows[row].Cells[3].Value="Mostrar";grid.Rows[row].DefaultCellStyle.ForeColor=accent;Log("Verificado: "+result.File);try{File.AppendAllText(Path.Combine(Program.Root,"historial.jsonl"),Json.Write(new{fecha=DateTime.Now.ToString("O"),titulo=result.Title,plataforma=Logic.Platform(urls[i]),archivo=result.File})+Environment.NewLine,Encoding.UTF8);}catch{}}
                    else{bad++;failedUrls.Add(urls[i]);grid.Rows[row].Cells[2].Value="Error";grid.Rows[row].Cells[3].Value="Ver motivo";grid.Rows[row].DefaultCellStyle.ForeColor=Color.FromArgb(255,172,149);Log(result.Error);}
                }
                // The bar ends at 100 only when every link succeeded, otherwise at 0.
                activeIndex=-1;SetProgress(bad==0?"Lote terminado · "+ok+" completado(s)":"Lote terminado · "+ok+" completado(s), "+bad+" con error",bad==0?100:0,"Doble clic en una fila para mostrar el archivo o ver el motivo del error.");
                // With a single link that failed, the reason is shown at once instead of waiting
                // for a double click.
                if(urls.Count==1&&bad==1)ShowRow(0);
            }catch(OperationCanceledException){
                // Partial files are left in place on cancellation.
                canceled=true;Log("Cancelado por el usuario. No se borran videos ni archivos parciales.");
                SetProgress("Cancelado",0,"Los archivos ya terminados permanecen. Puedes reintentar los pendientes.");
            }catch(Exception e){
                Log(e.ToString());SetProgress("No se pudo preparar la descarga",0,e.Message);MessageBox.Show(this,e.Message,"Preparación interrumpida",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            }finally{
                // Every row without a result, including the one active at cancellation, is labeled
                // and queued for retry once, skipping links already in failedUrls.
                foreach(DataGridViewRow r in grid.Rows) if(r.Tag==null){r.Cells[2].Value=canceled?"Cancelado":"Pendiente";Uri pendingUrl=urls[r.Index];if(!failedUrls.Contains(pendingUrl))failedUrls.Add(pendingUrl);}
                activeIndex=-1;SetBusy(false);cts.Dispose();cts=null;status.Text="Completados: "+ok+"    |    Para reintentar: "+failedUrls.Count+"    |    Todo se guarda en tu PC";
                // Completes a close that HandleClosing postponed; busy is now false, so the second
                // close goes through.
                if(closeAfter) Close();
            }
        }

        /// <summary>
        /// Forces a refresh of the components with the same busy, cancel and close handling as a
        /// batch.
        /// </summary>
        async Task UpdateTools()
        {
            if(busy)return;if(!ConfirmComponents(true))return;
            // activeIndex -1 makes the heartbeat show the preparation text instead of a link
            // counter.
            cts=new CancellationTokenSource();activeIndex=-1;bool useNightly=nightly.Checked;NewLog();SetBusy(true);
            try{
                using(ToolInstaller tools=new ToolInstaller(ToolReport)) await Task.Run(async()=>await tools.Ensure(true,useNightly,cts.Token).ConfigureAwait(false));
                SetProgress("Motores actualizados y comprobados",100,"Ya puedes pegar el enlace de un video.");
            }catch(OperationCanceledException){SetProgress("Actualización cancelada",0,"Puedes repetir la preparación. No se borraron tus videos.");}
            catch(Exception e){Log(e.ToString());SetProgress("No se pudo completar la actualización",0,e.Message);MessageBox.Show(this,e.Message,"Actualizar motores");}
            finally{SetBusy(false);cts.Dispose();cts=null;status.Text="Preparación terminada. Revisa el mensaje de estado.";if(closeAfter)Close();}
        }

        void RequestCancel()
        {
            // No-op when nothing is running or cancellation was already requested, so repeated
            // clicks and web calls are harmless.
            if(cts==null||cts.IsCancellationRequested)return;
            cancel.Enabled=false;stage.Text="Cancelando…";transfer.Text="Deteniendo solo los procesos de esta descarga.";
            // Cancel runs registered token callbacks synchronously, so it is issued on a pool
            // thread to keep the UI free. The local copy and the catch cover the operation's
            // finally disposing the source first.
            CancellationTokenSource current=cts; Task.Run(delegate{ try{ current.Cancel(); } catch(ObjectDisposedException){} });
        }

        void ShowRow(int index)
        {
            if(index<0||index>=grid.Rows.Count)return;
            // Rows still queued or running have no result, so double-clicking them does nothing.
            DownloadResult r=grid.Rows[index].Tag as DownloadResult;if(r==null)return;
            // Opens Explorer from the Windows folder with /select, so the finished file is
            // highlighted; a missing or failed file falls through to the message with the error
            // and any raw engine output.
            if(r.Success&&File.Exists(r.File))try{Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe"),"/select,"+Logic.Quote(r.File)){UseShellExecute=false});}catch(Exception e){MessageBox.Show(this,e.Message,"Abrir archivo");}
            else MessageBox.Show(this,(r.Error??"El archivo ya no está en su carpeta.")+(string.IsNullOrEmpty(r.RawError)?"":"\n\nDetalle del motor:\n"+r.RawError),"Resultado de la descarga",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
        /// <summary>
        /// Creates the folder first so Explorer always has an existing path to open.
        /// </summary>
        void OpenDirectory(string path){try{Directory.CreateDirectory(path);Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"explorer.exe"),Logic.Quote(path)){UseShellExecute=false});}catch(Exception e){MessageBox.Show(this,e.Message,"Abrir carpeta");}}
        void ShowDetails()
        {
            // Snapshot under the lock because background log calls may be appending at the same
            // time.
            string log;lock(logGate)log=string.Join(Environment.NewLine,recentLog);
            string info="ELNETRA Video Downloader 1.0.0\r\n\r\nUsa solo contenido propio, con permiso o cuya licencia permita la descarga. Respeta las condiciones de cada plataforma.\r\n\r\nNo se accede a tus contraseñas ni cookies. No se evitan DRM, muros de pago o restricciones de videos privados."+
            "\r\n\r\nYouTube puede descargar video y audio por separado: el porcentaje se reinicia por cada pista. La unión/conversión no tiene porcentaje confiable y se muestra como actividad.\r\n\r\nFuentes: yt-dlp/yt-dlp; yt-dlp/yt-dlp-nightly-builds; denoland/deno (GitHub); FFmpeg de gyan.dev, enlazado desde ffmpeg.org.\r\n\r\nDatos locales: "+Program.Root+"\r\nLos registros pueden contener enlaces, títulos y rutas. No los publiques sin revisarlos.\r\n\r\nREGISTRO DE ESTA SESIÓN\r\n────────────────────────────────────\r\n";
            // The dialog and its controls are built on each call and disposed when it closes; the
            // text is the help notice followed by this session's log.
            using(Form f=new Form{Text="ELNETRA · Detalles y ayuda",Size=new Size(870,590),StartPosition=FormStartPosition.CenterParent,BackColor=bg,ForeColor=light,Font=Font})
            using(TextBox box=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false,BackColor=card,ForeColor=light,Font=new Font("Consolas",9f),Text=info+log})
            using(FlowLayoutPanel panel=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=48,Padding=new Padding(5)}){
                Button logs=new Button{Text="Abrir registros",AutoSize=true,ForeColor=Color.Black};logs.Click+=delegate{OpenDirectory(Program.Logs);};
                Button data=new Button{Text="Abrir datos locales",AutoSize=true,ForeColor=Color.Black};data.Click+=delegate{OpenDirectory(Program.Root);};
                Button copy=new Button{Text="Copiar detalles",AutoSize=true,ForeColor=Color.Black};copy.Click+=delegate{try{Clipboard.SetText(box.Text);}catch{}};
                panel.Controls.Add(logs);panel.Controls.Add(data);panel.Controls.Add(copy);f.Controls.Add(box);f.Controls.Add(panel);f.ShowDialog(this);
            }
        }
        /// <summary>
        /// Starts from a default folder under the user's Videos directory and overrides it only
        /// with values that pass validation.
        /// </summary>
        void LoadSettings()
        {
            folder.Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),"ELNETRA");
            // A missing file, unreadable JSON or wrong shape is swallowed and the defaults stay.
            try{string spath=Path.Combine(Program.Root,ConfigName);if(!File.Exists(spath))return;var s=(IDictionary<string,object>)Json.Parse(File.ReadAllText(spath,Encoding.UTF8));
            // A saved folder is accepted only when it is an absolute path.
            string saved=Json.Str(s,"folder");if(!string.IsNullOrWhiteSpace(saved)&&Path.IsPathRooted(saved))folder.Text=saved;
            // Indexes outside the combo ranges are ignored; the nightly option is on only when the
            // stored text equals "True", ignoring case.
            int f;if(int.TryParse(Json.Str(s,"format"),out f)&&f>=0&&f<format.Items.Count)format.SelectedIndex=f;int q;if(int.TryParse(Json.Str(s,"quality"),out q)&&q>=0&&q<quality.Items.Count)quality.SelectedIndex=q;nightly.Checked=Json.Str(s,"nightly").Equals("True",StringComparison.OrdinalIgnoreCase);
            }catch{}
        }
        /// <summary>
        /// Writes to a ".new" file first and then swaps it in with File.Replace, or Move on the
        /// first save, so the settings file is never left half written; errors are ignored.
        /// </summary>
        void SaveSettings(){try{string target=Path.Combine(Program.Root,ConfigName),tmp=target+".new";File.WriteAllText(tmp,Json.Write(new{folder=folder.Text,format=format.SelectedIndex,quality=quality.SelectedIndex,nightly=nightly.Checked}),Encoding.UTF8);if(File.Exists(target))File.Replace(tmp,target,null);else File.Move(tmp,target);}catch{}}
        /// <summary>
        /// When idle, the close proceeds after saving. While busy, the close is always refused; if
        /// the user agrees, the operation is canceled and its finally calls Close. Later attempts
        /// while closeAfter is set do not ask again.
        /// </summary>
        void HandleClosing(object sender,FormClosingEventArgs e){if(!busy){SaveSettings();heartbeat.Stop();}else{e.Cancel=true;if(!closeAfter&&MessageBox.Show(this,"Hay una operación activa. ¿Cancelarla y cerrar? Los archivos terminados se conservarán.","Cerrar ELNETRA",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes){closeAfter=true;RequestCancel();}}}

        /// <summary>
        /// webPending covers the gap between a web request being accepted and the queued operation
        /// setting busy, so a second request cannot slip in.
        /// </summary>
        LoopbackBridge webBridge; bool webPending;
        void ShowWebPairing()
        {
            try{
                // The bridge is created once and reused. Its origin-approval callback uses Invoke
                // to show the prompt on the UI thread and waits for the answer before returning.
                if(webBridge==null)webBridge=new LoopbackBridge(WebDispatch,delegate(string origin){return (bool)Invoke(new Func<bool>(delegate{Activate();return MessageBox.Show(this,"¿Permitir que esta página controle tus descargas?\n\n"+origin+"\n\nPodrá iniciar y cancelar descargas, ver sus títulos y solicitar abrir o elegir la carpeta. Solo se conecta a este equipo. No autorices páginas que no reconozcas.","Autorizar página de ELNETRA",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes;}));},LoopbackBridge.Port);
                using(Form f=new Form{Text="Conectar la web con este PC",StartPosition=FormStartPosition.CenterParent,ClientSize=new Size(650,256),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false}){
                    Label l=new Label{Left=20,Top=18,Width=610,Height=66,Text="1. Copia este código y cierra esta ventana.\n2. Pégalo en Conectar mi PC, en la web de ELNETRA.\n3. Autoriza el dominio cuando Windows te lo solicite.",ForeColor=Color.Black};
                    TextBox box=new TextBox{Left=20,Top=88,Width=610,ReadOnly=true,Text=webBridge.Token};
                    Button copy=new Button{Left=20,Top=127,Width=180,Height=34,Text="Copiar código"};copy.Click+=delegate{try{Clipboard.SetText(webBridge.Token);copy.Text="Código copiado";}catch{box.SelectAll();box.Focus();}};
                    // Rotate replaces the pairing token and the box is refreshed to show the new
                    // one.
                    Button revoke=new Button{Left=212,Top=127,Width=207,Height=34,Text="Revocar y generar otro"};revoke.Click+=delegate{webBridge.Rotate();box.Text=webBridge.Token;copy.Text="Copiar código";};
                    Button done=new Button{Left=450,Top=127,Width=180,Height=34,Text="Listo, ir a la web",DialogResult=DialogResult.OK};
                    f.Controls.AddRange(new Control[]{l,box,copy,revoke,done,new Label{Left=20,Top=185,Width=610,Height=53,Text="El código es privado y cambia al cerrar el programa. El servicio escucha únicamente en 127.0.0.1:47832. No abre puertos a internet ni arranca con Windows.",ForeColor=Color.DimGray}});
                    f.ShowDialog(this);
                }
            }catch(Exception e){MessageBox.Show(this,"No se pudo activar la conexión local. Puedes descargar directamente desde esta ventana.\n\n"+e.Message,"Conexión web");}
        }
        /// <summary>
        /// Handles one web request by path. The whole body runs on the UI thread through Invoke,
        /// and exceptions thrown inside come back out of Invoke to the bridge as the request's
        /// error.
        /// </summary>
        object WebDispatch(string path,IDictionary<string,object> data)
        {
            return Invoke(new Func<object>(delegate{
                if(path=="/api/state"){
                    var items=new List<object>();foreach(DataGridViewRow row in grid.Rows){DownloadResult r=row.Tag as DownloadResult;items.Add(new{index=row.Index,platform=Convert.ToString(row.Cells[0].Value),title=Convert.ToString(row.Cells[1].Value),state=Convert.ToString(row.Cells[2].Value),file=r!=null&&r.Success?r.File:"",error=r!=null?r.Error:""});}
                    // busy also reports webPending so a page sees the operation before the batch
                    // starts; percent is -1 while the bar is in marquee mode.
                    return new{app="ELNETRA Video Downloader",version="1.0.0",busy=busy||webPending,stage=webPending&&!busy?"Confirma la operación en la ventana de Windows":stage.Text,percent=bar.Style==ProgressBarStyle.Marquee?-1:bar.Value,detail=transfer.Text,title=currentTitle.Text,folder=folder.Text,components=ToolInstaller.Ready,items=items,status=status.Text};
                }
                if(path=="/api/cancel"){RequestCancel();return new{ok=true};}
                if(path=="/api/open-folder"){openFolder.PerformClick();return new{ok=true};}
                if(path=="/api/start"){
                    // Only one operation at a time, whether started from the window or the web.
                    if(busy||webPending)throw new InvalidOperationException("Ya hay un lote en proceso. Espera a que termine o cancélalo.");
                    string text=Json.Str(data,"text"),mode=Json.Str(data,"format"),q=Json.Str(data,"quality");List<Uri> urls=Logic.ParseUrls(text);
                    // Maps the request strings to combo indexes, for example "mkv" to 1 and
                    // "original" to 3; an unknown value or an authorized flag that is not exactly
                    // "True" rejects the request.
                    int f=Array.IndexOf(new[]{"mp4","mkv","mp3"},mode),qi=Array.IndexOf(new[]{"1080","720","480","original"},q);if(f<0||qi<0)throw new ArgumentException("Formato o calidad inválidos.");if(Json.Str(data,"authorized")!="True")throw new ArgumentException("Confirma que tienes permiso para descargar el contenido.");
                    // Fills the window controls and queues the batch with BeginInvoke, so the HTTP
                    // reply returns at once with the link count instead of waiting for the whole
                    // batch; webPending is cleared when the batch ends.
                    links.Text=string.Join(Environment.NewLine,urls.Select(delegate(Uri u){return u.AbsoluteUri;}));format.SelectedIndex=f;quality.SelectedIndex=qi;webPending=true;BeginInvoke(new Action(async delegate{try{await StartDownloads(null);}finally{webPending=false;}}));return new{ok=true,count=urls.Count};
                }
                if(path=="/api/folder"||path=="/api/update"){
                    if(busy||webPending)throw new InvalidOperationException("Termina o cancela el lote antes de cambiar esta opción.");
                    webPending=true;
                    // Also deferred: the folder request opens the normal chooser dialog, and the
                    // update request runs UpdateTools.
                    BeginInvoke(new Action(async delegate{try{if(path=="/api/folder"){Activate();choose.PerformClick();}else{await UpdateTools();}}finally{webPending=false;}}));return new{ok=true};
                }
                // Any other path is rejected as an error.
                throw new ArgumentException("Operación no disponible.");
            }));
        }
    }
}
