/*
 * Runs built-in checks on URL parsing, argument quoting, format selection, download arguments and
 * the loopback bridge. Each check adds a PASS or FAIL line and counts failures. The result sets
 * the process exit code, is written to a log file, and is shown in a message box unless quiet is
 * set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
namespace ObriTro{
 internal static class SelfTests{
  public static void Run(bool quiet){
   var results=new List<string>(); int failed=0;
   Action<string,bool> check=(name,ok)=>{results.Add((ok?"PASS ":"FAIL ")+name); if(!ok)failed++;};
   check("URL YouTube",Logic.ParseUrls("https://www.youtube.com/watch?v=BaW_jenozKc&list=abc").Count==1);
   check("URL TikTok corta",Logic.ParseUrls("https://vm.tiktok.com/ABC/").Count==1);
   check("URL Facebook",Logic.ParseUrls("https://www.facebook.com/share/r/12345/").Count==1);
   check("Deduplicar",Logic.ParseUrls("https://youtu.be/BaW_jenozKc\nhttps://youtu.be/BaW_jenozKc").Count==1);
   // The parse is expected to throw; if it returns normally, the check records a failure.
   try{Logic.ParseUrls("https://youtube.com.evil.example/watch?v=x");check("Dominio engañoso",false);}catch{check("Dominio engañoso",true);}
   try{Logic.ParseUrls("https://youtube.com@evil.example/watch?v=x");check("URL con usuario",false);}catch{check("URL con usuario",true);}
   try{Logic.ParseUrls("https://www.youtube.com/playlist?list=123");check("Rechazar listas",false);}catch{check("Rechazar listas",true);}
   check("Argumento vacío",Logic.Quote("")=="\"\"");
   check("Argumento con espacios",Logic.Quote("uno dos")=="\"uno dos\"");
   // A trailing backslash must be doubled before the closing quote, so the expected text ends in
   // two backslashes and a quote.
   check("Barras finales",Logic.Quote("C:\\carpeta con espacios\\")=="\"C:\\carpeta con espacios\\\\\"");
   check("Formato MP4 limitado",Logic.FormatSelector(0,720)=="bv*[ext=mp4][height<=720]+ba[ext=m4a]/b[ext=mp4][height<=720]");
   check("Formato audio",Logic.FormatSelector(2,1080)=="ba/b");
   check("Números con NA",Logic.Num("NA")==0 && Logic.Num("1234.5")==1234.5);
   var outDir="C:\\Videos"; var tools="C:\\Herramientas"; var url=new Uri("https://youtu.be/BaW_jenozKc");
   var args=Logic.DownloadArgs(url,outDir,0,1080,tools);
   // Expects "--" second to last, so the URL is the final argument after it.
   check("URL después de --",args[args.Count-2]=="--");
   check("No configura cuentas",!args.Any(x=>x.Contains("cookies")||x.Contains("password")||x.Contains("username")));
   check("No sobrescribe",args.Contains("--no-overwrites"));
   check("Sin plugins ni configuración externa",args.Contains("--no-plugin-dirs")&&args.Contains("--ignore-config"));
   // The bridge checks report through the same delegate, so they join the same log and failure
   // count.
   BridgeTests.Run(check);
   // A nonzero exit code lets a caller running in quiet mode detect any failure.
   Environment.ExitCode=failed==0?0:1;
   var logPath=Path.Combine(Program.Logs,"autopruebas.txt"); File.WriteAllLines(logPath,results,Encoding.UTF8);
   if(!quiet)MessageBox.Show(string.Join("\n",results.ToArray())+"\n\nFallos: "+failed+"\nRegistro: "+logPath,"Autopruebas ELNETRA");
  }
 }
}
