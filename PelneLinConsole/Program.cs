using PelneLin;

namespace System.Global
{
   /// <summary>
   /// The console program: PelneLinConsole &lt;index folder&gt; &lt;query...&gt; runs the query
   /// on the index with the saved search options and prints each hit row on standard output in
   /// the saved export line format. Everything else goes to standard error through Utils.
   /// </summary>
   public static class Program
   {
      /// <summary>
      /// Exit codes: 0 searched (with or without hits); 1 missing arguments or an index that
      /// cannot be opened; 2 the trial has ended; 3 a crash or too many hits for memory.
      /// </summary>
      public static async Task<int> Main(string[] args)
      {
         string query=string.Join(" ",args.Skip(1)).Trim();
         if(args.Length<2 || query=="")
         {
            Utils.MessageBox_Show("Usage: PelneLinConsole <index folder> <query...>",Constants.ESS,MessageBoxButtons.OK,MessageBoxIcon.Error);
            return 1;
         }
         CoreUtils.indexHost=new ConsoleIndexHost();
         try
         {
            Settings.Load();
            // In namespace System, Index alone would be System.Index.
            var index=new PelneLin.Index();
            try
            {
               // No status is shown, so no listener.
               await index.InitAsync(null!,new SolutionIndex(args[0],false,"",""),WriterMode.INDEX_DONT_USE_WRITER);
            }
            catch(ESSIndexException e)
            {
               Utils.MessageBox_Show(e.Message,Constants.ESS,MessageBoxButtons.OK,MessageBoxIcon.Error);
               return 1;
            }
            try
            {
               return search(new CompositeIndex(index),query);
            }
            finally
            {
               index.closeSearcher();
            }
         }
         catch(Exception e)
         {
            CoreUtils.indexHost.ShowCrashDialog_Fatal(e);
            return 3;
         }
      }

      private static int search(CompositeIndex index,string query)
      {
         if(!Settings.checkTrialDays())
         {
            Utils.MessageBox_Show("The free trial has ended: searching needs a licence.",Constants.ESS,MessageBoxButtons.OK,MessageBoxIcon.Warning);
            return 2;
         }
         string warning="";
         int recordsFound=0;
         var parser=new ESSQueryParser(Settings.isPhrase,Settings.isCaseSensitive,Settings.isLoose,Settings.isFuzzy);
         ESSHitCollector? hits=index.compositeSearch(0,query,"",Settings.workLikeGrep,Settings.sortOrder,parser,ref warning,ref recordsFound);
         if(warning!="")
            Utils.MessageBox_Show(warning,Constants.ESS,MessageBoxButtons.OK,MessageBoxIcon.Warning);
         if(hits==null)
         {
            Utils.MessageBox_Show("Out of memory after "+recordsFound+" hits.",Constants.ESS,MessageBoxButtons.OK,MessageBoxIcon.Error);
            return 3;
         }
         string format=string.IsNullOrEmpty(Settings.exportFormat)?Settings.DEFAULT_EXPORT_FORMAT:Settings.exportFormat;
         Searcher.doExportBatch(hits,Console.Out,format,false,Settings.verbosity,0,hits.length(),new Dictionary<string,Chunk>(),new Dictionary<int,Result>());
         return 0;
      }
   } //end class
} //end namespace
