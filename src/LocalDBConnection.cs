/*
 * Connection for a local MySQL-backed store. When its connect mediator is marked heterogeneous, it
 * also runs cross-source queries through a mapping that works with hashed database and table
 * names. The constructor fills one of two sets of dictionaries, depending on the license flag: the
 * CREATE FUNCTION dictionaries for the analytics plugin libraries, or the matching DROP
 * dictionary. After connecting, DoAfterConnect registers every missing function from each plugin
 * DLL it finds on disk. In heterogeneous mode, SpecialExecute rejects data changes and rewrites
 * SELECT chunks through the mapping, which may also choose a different connection for them. Error
 * text and result column captions pass through regexes that turn hashed names back into readable
 * ones, and one LocalDBExplain instance serves every explain plan member.
 */
using Quest.Toad.Db;
using Quest.QP5;
using Quest.Toad.CloudDB;
using Quest.Toad.Exceptions;
using Quest.Toad.Map;
using Quest.Toad.LocalDB.Mapping;
using Quest.Toad.LocalDB.Trl;
using Quest.Toad.Parser;
using Quest.Toad.MySQL;
using System;
using System.IO;
using System.Data;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Xml;
using System.Text;

namespace Quest.Toad.LocalDB
{
    /// <summary>
    /// LocalDBConn provides concrete connection details for the LocalDBStorage provider
    /// </summary>
    public class LocalDBConnection : CloudDBConnection
    {
        /// <summary>
        /// Created in DoAfterConnect only when the connect mediator is heterogeneous, so it stays
        /// null for plain local connections. SpecialExecute, TranslateExceptionMessage and
        /// RemoveHashes call into it to rewrite statements and to resolve hashed database and table
        /// pairs into readable names.
        /// </summary>
        private HUBCrossQueryMapping mapping;

        /// <summary>
        /// The explain helper is built before the license branch, so the explain members have it in
        /// both modes. Then exactly one branch runs: a licensed build fills the CREATE dictionaries
        /// and returns early, and otherwise only the DROP dictionary is filled. Dictionary.Add
        /// throws on a repeated key, so each fill method can run only once per instance; in this
        /// class the constructor is their only caller.
        /// </summary>
        public LocalDBConnection(MySQLProvider provider, MySqlConnectMediator mediator)
            : base(provider, mediator)
        {
            // Held for the whole life of the connection; GenerateExplainPlan refills it and the
            // other explain members read what the latest run left behind.
            localDBExplain = new LocalDBExplain();
            if (MapValidation.AnalyticsLicensed)
            {
                FuzzyLogixInit();
                return;
            }
            DropFLFunctionsInit();
        }

        #region Fuzzy Logix Variables and Methods
        /// <summary>
        /// Relative plugin folder under the application directory, written with Windows separators.
        /// FuzzyDllExists joins it with a DLL name to decide whether that library is installed.
        /// </summary>
        private const string FUZZY_DLL_PATH = "datahub\\lib\\plugin"; 
        /// <summary>
        /// Each of these dictionaries maps a function name to the MySQL CREATE [AGGREGATE] FUNCTION
        /// ... SONAME statement that registers it from one plugin DLL. LoadFuzzyLogix uses the key
        /// for the existence lookup and runs the value when the lookup fails. The dictionaries stay
        /// empty unless FuzzyLogixInit ran in the constructor.
        /// </summary>
        private Dictionary<string, string> basicStats = new Dictionary<string, string>();
        private Dictionary<string, string> math = new Dictionary<string, string>();
        private Dictionary<string, string> holtWinter = new Dictionary<string, string>();
        private Dictionary<string, string> anova = new Dictionary<string, string>();
        private Dictionary<string, string> cdf = new Dictionary<string, string>();
        private Dictionary<string, string> crossTab = new Dictionary<string, string>();
        private Dictionary<string, string> hypothesisTesting = new Dictionary<string, string>();
        private Dictionary<string, string> nameMatching = new Dictionary<string, string>();
        private Dictionary<string, string> simUnivariate = new Dictionary<string, string>();
        private Dictionary<string, string> dataMining = new Dictionary<string, string>();

        /// <summary>
        /// Maps function names to DROP FUNCTION statements. It is filled only when the constructor
        /// finds the analytics license flag off.
        /// </summary>
        private Dictionary<string, string> dropFLFunctions = new Dictionary<string, string>();

        /// <summary>
        /// Fills one dictionary per plugin library, and the SONAME in each statement names the DLL
        /// that DoAfterConnect pairs with that dictionary. A new entry belongs in the dictionary of
        /// its own library, because LoadFuzzyLogix only runs a dictionary's statements when that
        /// dictionary's DLL file exists. AGGREGATE entries work over groups of rows and plain
        /// FUNCTION entries work per value. The data mining, ANOVA and cross-tab entries return
        /// STRING, and the rest return REAL.
        /// </summary>
        private void FuzzyLogixInit()
        {
            if (basicStats != null)
            {
                //basic stats
                basicStats.Add("flmean", "CREATE AGGREGATE FUNCTION flmean RETURNS REAL SONAME 'FLBasicStats.dll'");
                basicStats.Add("flgmean", "CREATE AGGREGATE FUNCTION flgmean RETURNS REAL SONAME 'FLBasicStats.dll'");
                basicStats.Add("flhmean", "CREATE AGGREGATE FUNCTION flhmean RETURNS REAL SONAME 'FLBasicStats.dll'");
                basicStats.Add("flmedian", "CREATE AGGREGATE FUNCTION flmedian RETURNS REAL SONAME 'FLBasicStats.dll'   ");
                basicStats.Add("fldevsq", "CREATE AGGREGATE FUNCTION fldevsq RETURNS REAL SONAME 'FLBasicStats.dll'    ");
                basicStats.Add("flvarp", "CREATE AGGREGATE FUNCTION flvarp RETURNS REAL SONAME 'FLBasicStats.dll'     ");
                basicStats.Add("flvar", "CREATE AGGREGATE FUNCTION flvar RETURNS REAL SONAME 'FLBasicStats.dll'      ");
                basicStats.Add("flstddevp", "CREATE AGGREGATE FUNCTION flstddevp RETURNS REAL SONAME 'FLBasicStats.dll'  ");
                basicStats.Add("flstddev", "CREATE AGGREGATE FUNCTION flstddev RETURNS REAL SONAME 'FLBasicStats.dll'   ");
                basicStats.Add("flskew", "CREATE AGGREGATE FUNCTION flskew RETURNS REAL SONAME 'FLBasicStats.dll'     ");
                basicStats.Add("flkurt", "CREATE AGGREGATE FUNCTION flkurt RETURNS REAL SONAME 'FLBasicStats.dll'     ");
                basicStats.Add("flcovarp", "CREATE AGGREGATE FUNCTION flcovarp RETURNS REAL SONAME 'FLBasicStats.dll'   ");
                basicStats.Add("flcovar", "CREATE AGGREGATE FUNCTION flcovar RETURNS REAL SONAME 'FLBasicStats.dll'    ");
                basicStats.Add("flcorrel", "CREATE AGGREGATE FUNCTION flcorrel RETURNS REAL SONAME 'FLBasicStats.dll'   ");
                basicStats.Add("flsumprod", "CREATE AGGREGATE FUNCTION flsumprod RETURNS REAL SONAME 'FLBasicStats.dll'  ");
                basicStats.Add("flwtmean", "CREATE AGGREGATE FUNCTION flwtmean RETURNS REAL SONAME 'FLBasicStats.dll'   ");
                basicStats.Add("flwtvar", "CREATE AGGREGATE FUNCTION flwtvar RETURNS REAL SONAME 'FLBasicStats.dll'    ");
                basicStats.Add("flwtstddev", "CREATE AGGREGATE FUNCTION flwtstddev RETURNS REAL SONAME 'FLBasicStats.dll'  ");
                basicStats.Add("flpercentile", "CREATE AGGREGATE FUNCTION flpercentile RETURNS REAL SONAME 'FLBasicStats.dll'");
                // These distance aggregates are registered from FLBasicStats.dll, so they load or
                // fail together with the other basic statistics.
                basicStats.Add("fleucldist", "CREATE AGGREGATE FUNCTION fleucldist RETURNS REAL SONAME 'FLBasicStats.dll'");
                basicStats.Add("flmanhdist", "CREATE AGGREGATE FUNCTION flmanhdist RETURNS REAL SONAME 'FLBasicStats.dll'");
                basicStats.Add("flmahadist", "CREATE AGGREGATE FUNCTION flmahadist RETURNS REAL SONAME 'FLBasicStats.dll'");
            }

            if (math != null)
            {
                //math
                math.Add("flsin", "CREATE FUNCTION flsin RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flcos", "CREATE FUNCTION flcos RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("fltan", "CREATE FUNCTION fltan RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flcosec", "CREATE FUNCTION flcosec RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flsec", "CREATE FUNCTION flsec RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flcotan", "CREATE FUNCTION flcotan RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flasin", "CREATE FUNCTION flasin RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flacos", "CREATE FUNCTION flacos RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flatan", "CREATE FUNCTION flatan RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flacosec", "CREATE FUNCTION flacosec RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flasec", "CREATE FUNCTION flasec RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flacotan", "CREATE FUNCTION flacotan RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flsinh", "CREATE FUNCTION flsinh RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flcosh", "CREATE FUNCTION flcosh RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("fltanh", "CREATE FUNCTION fltanh RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flcosech", "CREATE FUNCTION flcosech RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flsech", "CREATE FUNCTION flsech RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flcotanh", "CREATE FUNCTION flcotanh RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flasinh", "CREATE FUNCTION flasinh RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flacosh", "CREATE FUNCTION flacosh RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flatanh", "CREATE FUNCTION flatanh RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flacosech", "CREATE FUNCTION flacosech RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flasech", "CREATE FUNCTION flasech RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flacotanh", "CREATE FUNCTION flacotanh RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flfact", "CREATE FUNCTION flfact RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flpermut", "CREATE FUNCTION flpermut RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flcombin", "CREATE FUNCTION flcombin RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flgcd", "CREATE FUNCTION flgcd RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("fllcm", "CREATE FUNCTION fllcm RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flabs", "CREATE FUNCTION flabs RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flmod", "CREATE FUNCTION flmod RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flfloor", "CREATE FUNCTION flfloor RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flceiling", "CREATE FUNCTION flceiling RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("fldegrees", "CREATE FUNCTION fldegrees RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flradians", "CREATE FUNCTION flradians RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("flgammaln", "CREATE FUNCTION flgammaln RETURNS REAL SONAME 'FLMath.dll'"); 
                math.Add("fllinint", "CREATE FUNCTION fllinint RETURNS REAL SONAME 'FLMath.dll'"); 
                // Unlike the other math entries, flcsint is registered as an aggregate, so it is
                // called over a group of rows rather than per value.
                math.Add("flcsint", "CREATE AGGREGATE FUNCTION flcsint RETURNS REAL SONAME 'FLMath.dll'");
            }

            // All simulation entries are scalar CREATE FUNCTION statements. The doubled space
            // after CREATE is ordinary SQL whitespace and does not change how the server parses
            // them.
            if (simUnivariate != null)
            {
                //simulate tables
                simUnivariate.Add("flsimbeta", "CREATE  FUNCTION flsimbeta RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimbradford", "CREATE  FUNCTION flsimbradford RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimburr", "CREATE  FUNCTION flsimburr RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimcauchy", "CREATE  FUNCTION flsimcauchy RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimchi", "CREATE  FUNCTION flsimchi RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimchisq", "CREATE  FUNCTION flsimchisq RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimcosine", "CREATE  FUNCTION flsimcosine RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimerlang", "CREATE  FUNCTION flsimerlang RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimexp", "CREATE  FUNCTION flsimexp RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimextremelb", "CREATE  FUNCTION flsimextremelb RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimfisk", "CREATE  FUNCTION flsimfisk RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimfoldednormal", "CREATE  FUNCTION flsimfoldednormal RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimgamma", "CREATE  FUNCTION flsimgamma RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimgenlogistic", "CREATE  FUNCTION flsimgenlogistic RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimgumbel", "CREATE  FUNCTION flsimgumbel RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimhypsecant", "CREATE  FUNCTION flsimhypsecant RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsiminvnormal", "CREATE  FUNCTION flsiminvnormal RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimlaplace", "CREATE  FUNCTION flsimlaplace RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimlogistic", "CREATE  FUNCTION flsimlogistic RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimlognormal", "CREATE  FUNCTION flsimlognormal RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimmaxwell", "CREATE  FUNCTION flsimmaxwell RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimnormal", "CREATE  FUNCTION flsimnormal RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimpareto", "CREATE  FUNCTION flsimpareto RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimpower", "CREATE  FUNCTION flsimpower RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimrayleigh", "CREATE  FUNCTION flsimrayleigh RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimreciprocal", "CREATE  FUNCTION flsimreciprocal RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimsemicircular", "CREATE  FUNCTION flsimsemicircular RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimstudentst", "CREATE  FUNCTION flsimstudentst RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimtriangular", "CREATE  FUNCTION flsimtriangular RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimuniform", "CREATE  FUNCTION flsimuniform RETURNS REAL SONAME 'FLSimUnivariate.dll'");

                simUnivariate.Add("flsimweibull", "CREATE  FUNCTION flsimweibull RETURNS REAL SONAME 'FLSimUnivariate.dll'");
            }

            // The data mining functions are aggregates that return STRING, so their results come
            // back as text rather than a number.
            if (dataMining != null)
            {
                //datamining
                dataMining.Add("FLKMeans", "CREATE AGGREGATE FUNCTION FLKMeans RETURNS STRING SONAME 'FLDataMining.dll'");

                dataMining.Add("FLLinReg", "CREATE AGGREGATE FUNCTION FLLinReg RETURNS STRING SONAME 'FLDataMining.dll'");

                dataMining.Add("FLLogReg", "CREATE AGGREGATE FUNCTION FLLogReg RETURNS STRING SONAME 'FLDataMining.dll'");

                dataMining.Add("FLPCAEigen", "CREATE AGGREGATE FUNCTION FLPCAEigen RETURNS STRING SONAME 'FLDataMining.dll'");
            }

            if (holtWinter != null)
            {
                //HoltWinter
                holtWinter.Add("flholtwinter", "CREATE   AGGREGATE FUNCTION flholtwinter RETURNS REAL SONAME 'FLHoltWinter.dll'"); 
            }

            if (anova != null)
            {
                //Anova
                anova.Add("FLANOVA", "CREATE AGGREGATE FUNCTION FLANOVA RETURNS STRING SONAME 'FLANOVA.dll'"); 
            }

            // One library supplies both the distribution functions and their inverses. Every flcdf
            // name below has a matching flinvcdf name, and all of them are scalar.
            if (cdf != null)
            {
                //cdfs
                cdf.Add("flcdfbeta", "CREATE FUNCTION flcdfbeta RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfbradford", "CREATE FUNCTION flcdfbradford RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfburr", "CREATE FUNCTION flcdfburr RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfcauchy", "CREATE FUNCTION flcdfcauchy RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfchi", "CREATE FUNCTION flcdfchi RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfchisq", "CREATE FUNCTION flcdfchisq RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfcosine", "CREATE FUNCTION flcdfcosine RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdferlang", "CREATE FUNCTION flcdferlang RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfexp", "CREATE FUNCTION flcdfexp RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfextremelb", "CREATE FUNCTION flcdfextremelb RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdffisk", "CREATE FUNCTION flcdffisk RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdffoldednormal", "CREATE FUNCTION flcdffoldednormal RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfgamma", "CREATE FUNCTION flcdfgamma RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfgenlogistic", "CREATE FUNCTION flcdfgenlogistic RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfgumbel", "CREATE FUNCTION flcdfgumbel RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfhypsecant", "CREATE FUNCTION flcdfhypsecant RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfinvnormal", "CREATE FUNCTION flcdfinvnormal RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdflaplace", "CREATE FUNCTION flcdflaplace RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdflogistic", "CREATE FUNCTION flcdflogistic RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdflognormal", "CREATE FUNCTION flcdflognormal RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfmaxwell", "CREATE FUNCTION flcdfmaxwell RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfnormal", "CREATE FUNCTION flcdfnormal RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfpareto", "CREATE FUNCTION flcdfpareto RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfpower", "CREATE FUNCTION flcdfpower RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfrayleigh", "CREATE FUNCTION flcdfrayleigh RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfreciprocal", "CREATE FUNCTION flcdfreciprocal RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfsemicircular", "CREATE FUNCTION flcdfsemicircular RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfstudentst", "CREATE FUNCTION flcdfstudentst RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdftriangular", "CREATE FUNCTION flcdftriangular RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfuniform", "CREATE FUNCTION flcdfuniform RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flcdfweibull", "CREATE FUNCTION flcdfweibull RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfbeta", "CREATE FUNCTION flinvcdfbeta RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfbradford", "CREATE FUNCTION flinvcdfbradford RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfburr", "CREATE FUNCTION flinvcdfburr RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfcauchy", "CREATE FUNCTION flinvcdfcauchy RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfchi", "CREATE FUNCTION flinvcdfchi RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfchisq", "CREATE FUNCTION flinvcdfchisq RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfcosine", "CREATE FUNCTION flinvcdfcosine RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfexp", "CREATE FUNCTION flinvcdfexp RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdferlang", "CREATE FUNCTION flinvcdferlang RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfextremelb", "CREATE FUNCTION flinvcdfextremelb RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdffisk", "CREATE FUNCTION flinvcdffisk RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdffoldednormal", "CREATE FUNCTION flinvcdffoldednormal RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfgamma", "CREATE FUNCTION flinvcdfgamma RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfgenlogistic", "CREATE FUNCTION flinvcdfgenlogistic RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfgumbel", "CREATE FUNCTION flinvcdfgumbel RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfhypsecant", "CREATE FUNCTION flinvcdfhypsecant RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfinvnormal", "CREATE FUNCTION flinvcdfinvnormal RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdflaplace", "CREATE FUNCTION flinvcdflaplace RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdflogistic", "CREATE FUNCTION flinvcdflogistic RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdflognormal", "CREATE FUNCTION flinvcdflognormal RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfnormal", "CREATE FUNCTION flinvcdfnormal RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfmaxwell", "CREATE FUNCTION flinvcdfmaxwell RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfpareto", "CREATE FUNCTION flinvcdfpareto RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfpower", "CREATE FUNCTION flinvcdfpower RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfrayleigh", "CREATE FUNCTION flinvcdfrayleigh RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfreciprocal", "CREATE FUNCTION flinvcdfreciprocal RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfsemicircular", "CREATE FUNCTION flinvcdfsemicircular RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfstudentst", "CREATE FUNCTION flinvcdfstudentst RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdftriangular", "CREATE FUNCTION flinvcdftriangular RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfuniform", "CREATE FUNCTION flinvcdfuniform RETURNS REAL SONAME 'FLCDFandINV.dll'");

                cdf.Add("flinvcdfweibull", "CREATE FUNCTION flinvcdfweibull RETURNS REAL SONAME 'FLCDFandINV.dll'");
            }

            if (crossTab != null)
            {
                //CrossTab
                crossTab.Add("FLCrossTab", "CREATE AGGREGATE FUNCTION FLCrossTab RETURNS STRING SONAME 'FLCrossTab.dll'"); 
            }

            // Every hypothesis test here is an aggregate over a sample except flbintest, which is
            // the one scalar entry.
            if (hypothesisTesting != null)
            {
                //hypothesistesting
                hypothesisTesting.Add("flttest1s", "CREATE AGGREGATE FUNCTION flttest1s RETURNS REAL SONAME 'FLHypoTest.dll'");

                hypothesisTesting.Add("flttest2s", "CREATE AGGREGATE FUNCTION flttest2s RETURNS REAL SONAME 'FLHypoTest.dll'");

                hypothesisTesting.Add("flftest", "CREATE AGGREGATE FUNCTION flftest RETURNS REAL SONAME 'FLHypoTest.dll'");

                hypothesisTesting.Add("flbintest", "CREATE  FUNCTION flbintest RETURNS REAL SONAME 'FLHypoTest.dll'"); 
                hypothesisTesting.Add("flchisqtest", "CREATE AGGREGATE FUNCTION flchisqtest RETURNS REAL SONAME 'FLHypoTest.dll'");

                hypothesisTesting.Add("flwsrtest", "CREATE AGGREGATE FUNCTION flwsrtest RETURNS REAL SONAME 'FLHypoTest.dll'");

                hypothesisTesting.Add("flmwtest", "CREATE AGGREGATE FUNCTION flmwtest RETURNS REAL SONAME 'FLHypoTest.dll'");

                hypothesisTesting.Add("fladtest", "CREATE AGGREGATE FUNCTION fladtest RETURNS REAL SONAME 'FLHypoTest.dll'");

                hypothesisTesting.Add("flkstest1s", "CREATE AGGREGATE FUNCTION flkstest1s RETURNS REAL SONAME 'FLHypoTest.dll'"); 
                hypothesisTesting.Add("flkstest2s", "CREATE AGGREGATE FUNCTION flkstest2s RETURNS REAL SONAME 'FLHypoTest.dll'"); 
            }

            // Both name matching entries are scalar functions that return REAL.
            if (nameMatching != null)
            {
                //Namematching
                nameMatching.Add("FLJaroWinklerDist", "CREATE FUNCTION FLJaroWinklerDist RETURNS REAL SONAME 'FLNameMatching.dll'");

                nameMatching.Add("FLJaroDist", "CREATE FUNCTION FLJaroDist RETURNS REAL SONAME 'FLNameMatching.dll'");
            }

        }

        /// <summary>
        /// Builds one DROP FUNCTION statement per function, grouped under the same headings as the
        /// create lists. SQL keywords are case-insensitive, so the mixed "DROP function" and "drop
        /// function" spellings behave alike, and the extra space in a few entries is ignored by the
        /// parser.
        /// </summary>
        private void DropFLFunctionsInit()
        {
            if (dropFLFunctions != null)
            {
                dropFLFunctions.Add("flmean", "DROP FUNCTION flmean");
                dropFLFunctions.Add("flgmean", "DROP FUNCTION flgmean");
                dropFLFunctions.Add("flhmean", "DROP FUNCTION flhmean");
                dropFLFunctions.Add("flmedian", "DROP FUNCTION flmedian");
                dropFLFunctions.Add("fldevsq", "DROP FUNCTION fldevsq");
                dropFLFunctions.Add("flvarp", "DROP FUNCTION flvarp");
                dropFLFunctions.Add("flvar", "DROP FUNCTION flvar");
                dropFLFunctions.Add("flstddevp", "DROP FUNCTION flstddevp");
                dropFLFunctions.Add("flstddev", "DROP FUNCTION flstddev");
                dropFLFunctions.Add("flskew", "DROP FUNCTION flskew");
                dropFLFunctions.Add("flkurt", "DROP FUNCTION flkurt");
                dropFLFunctions.Add("flcovarp", "DROP FUNCTION flcovarp");
                dropFLFunctions.Add("flcovar", "DROP FUNCTION flcovar");
                dropFLFunctions.Add("flcorrel", "DROP FUNCTION flcorrel");
                dropFLFunctions.Add("flsumprod", "DROP FUNCTION flsumprod");
                dropFLFunctions.Add("flwtmean", "DROP FUNCTION flwtmean");
                dropFLFunctions.Add("flwtvar", "DROP FUNCTION flwtvar");
                dropFLFunctions.Add("flwtstddev", "DROP FUNCTION flwtstddev");
                dropFLFunctions.Add("flpercentile", "DROP FUNCTION flpercentile");

                //simulate tables
                dropFLFunctions.Add("flsimbeta", "DROP FUNCTION flsimbeta");

                dropFLFunctions.Add("flsimbradford", "DROP FUNCTION flsimbradford");

                dropFLFunctions.Add("flsimburr", "DROP FUNCTION flsimburr");

                dropFLFunctions.Add("flsimcauchy", "DROP FUNCTION flsimcauchy");

                dropFLFunctions.Add("flsimchi", "DROP FUNCTION flsimchi");

                dropFLFunctions.Add("flsimchisq", "DROP FUNCTION flsimchisq");

                dropFLFunctions.Add("flsimcosine", "DROP FUNCTION flsimcosine");

                dropFLFunctions.Add("flsimerlang", "DROP FUNCTION flsimerlang");

                dropFLFunctions.Add("flsimexp", "DROP FUNCTION flsimexp");

                dropFLFunctions.Add("flsimextremelb", "DROP  FUNCTION flsimextremelb");

                dropFLFunctions.Add("flsimfisk", "DROP  FUNCTION flsimfisk");

                dropFLFunctions.Add("flsimfoldednormal", "DROP FUNCTION flsimfoldednormal");

                dropFLFunctions.Add("flsimgamma", "DROP FUNCTION flsimgamma");

                dropFLFunctions.Add("flsimgenlogistic", "DROP FUNCTION flsimgenlogistic");

                dropFLFunctions.Add("flsimgumbel", "DROP FUNCTION flsimgumbel");

                dropFLFunctions.Add("flsimhypsecant", "DROP FUNCTION flsimhypsecant");

                dropFLFunctions.Add("flsiminvnormal", "DROP FUNCTION flsiminvnormal");

                dropFLFunctions.Add("flsimlaplace", "DROP FUNCTION flsimlaplace");

                dropFLFunctions.Add("flsimlogistic", "DROP FUNCTION flsimlogistic");

                dropFLFunctions.Add("flsimlognormal", "DROP FUNCTION flsimlognormal");

                dropFLFunctions.Add("flsimmaxwell", "DROP FUNCTION flsimmaxwell");

                dropFLFunctions.Add("flsimnormal", "DROP FUNCTION flsimnormal");

                dropFLFunctions.Add("flsimpareto", "DROP FUNCTION flsimpareto");

                dropFLFunctions.Add("flsimpower", "DROP FUNCTION flsimpower");

                dropFLFunctions.Add("flsimrayleigh", "DROP FUNCTION flsimrayleigh");

                dropFLFunctions.Add("flsimreciprocal", "DROP FUNCTION flsimreciprocal");

                dropFLFunctions.Add("flsimsemicircular", "DROP FUNCTION flsimsemicircular");

                dropFLFunctions.Add("flsimstudentst", "DROP FUNCTION flsimstudentst");

                dropFLFunctions.Add("flsimtriangular", "DROP FUNCTION flsimtriangular");

                dropFLFunctions.Add("flsimuniform", "DROP FUNCTION flsimuniform");

                dropFLFunctions.Add("flsimweibull", "DROP FUNCTION flsimweibull");

                //datamining
                dropFLFunctions.Add("FLKMeans", "DROP FUNCTION FLKMeans");

                dropFLFunctions.Add("FLLinReg", "DROP FUNCTION FLLinReg");

                dropFLFunctions.Add("fllogreg", "DROP FUNCTION fllogreg");

                dropFLFunctions.Add("flpcaeigen", "DROP FUNCTION flpcaeigen");

                //HoltWinter
                dropFLFunctions.Add("flholtwinter", "DROP FUNCTION flholtwinter");

                //Anova
                dropFLFunctions.Add("FLANOVA", "DROP FUNCTION FLANOVA");

                //Distance
                dropFLFunctions.Add("fleucldist", "DROP FUNCTION fleucldist");

                dropFLFunctions.Add("flmanhdist", "DROP FUNCTION flmanhdist");

                dropFLFunctions.Add("flmahadist", "DROP FUNCTION flmahadist");

                //cdfs
                dropFLFunctions.Add("flcdfbeta", "DROP function flcdfbeta");

                dropFLFunctions.Add("flcdfbradford", "DROP function flcdfbradford");

                dropFLFunctions.Add("flcdfburr", "DROP function flcdfburr");

                dropFLFunctions.Add("flcdfcauchy", "DROP function flcdfcauchy");

                dropFLFunctions.Add("flcdfchi", "DROP function flcdfchi");

                dropFLFunctions.Add("flcdfchisq", "DROP function flcdfchisq");

                dropFLFunctions.Add("flcdfcosine", "DROP function flcdfcosine");

                dropFLFunctions.Add("flcdferlang", "DROP function flcdferlang");

                dropFLFunctions.Add("flcdfexp", "DROP function flcdfexp");

                dropFLFunctions.Add("flcdfextremelb", "DROP function flcdfextremelb");

                dropFLFunctions.Add("flcdffisk", "DROP function flcdffisk");

                dropFLFunctions.Add("flcdffoldednormal", "DROP function flcdffoldednormal");

                dropFLFunctions.Add("flcdfgamma", "DROP function flcdfgamma");

                dropFLFunctions.Add("flcdfgenlogistic", "DROP function flcdfgenlogistic");

                dropFLFunctions.Add("flcdfgumbel", "DROP function flcdfgumbel");

                dropFLFunctions.Add("flcdfhypsecant", "DROP function flcdfhypsecant");

                dropFLFunctions.Add("flcdfinvnormal", "DROP function flcdfinvnormal");

                dropFLFunctions.Add("flcdflaplace", "DROP function flcdflaplace");

                dropFLFunctions.Add("flcdflogistic", "DROP function flcdflogistic");

                dropFLFunctions.Add("flcdflognormal", "DROP function flcdflognormal");

                dropFLFunctions.Add("flcdfmaxwell", "DROP function flcdfmaxwell");

                dropFLFunctions.Add("flcdfnormal", "DROP function flcdfnormal");

                dropFLFunctions.Add("flcdfpareto", "DROP function flcdfpareto");

                dropFLFunctions.Add("flcdfpower", "DROP function flcdfpower");

                dropFLFunctions.Add("flcdfrayleigh", "DROP function flcdfrayleigh");

                dropFLFunctions.Add("flcdfreciprocal", "DROP function flcdfreciprocal");

                dropFLFunctions.Add("flcdfsemicircular", "DROP function flcdfsemicircular");

                dropFLFunctions.Add("flcdfstudentst", "DROP function flcdfstudentst");

                dropFLFunctions.Add("flcdftriangular", "DROP function flcdftriangular");

                dropFLFunctions.Add("flcdfuniform", "DROP function flcdfuniform");

                dropFLFunctions.Add("flcdfweibull", "DROP function flcdfweibull");

                dropFLFunctions.Add("flinvcdfbeta", "DROP function flinvcdfbeta");

                dropFLFunctions.Add("flinvcdfbradford", "DROP function flinvcdfbradford");

                dropFLFunctions.Add("flinvcdfburr", "DROP function flinvcdfburr");

                dropFLFunctions.Add("flinvcdfcauchy", "DROP function flinvcdfcauchy");

                dropFLFunctions.Add("flinvcdfchi", "DROP function flinvcdfchi");

                dropFLFunctions.Add("flinvcdfchisq", "DROP function flinvcdfchisq");

                dropFLFunctions.Add("flinvcdfcosine", "DROP function flinvcdfcosine");

                dropFLFunctions.Add("flinvcdferlang", "DROP function flinvcdferlang");

                dropFLFunctions.Add("flinvcdfexp", "DROP function flinvcdfexp");

                dropFLFunctions.Add("flinvcdfextremelb", "DROP function flinvcdfextremelb");

                dropFLFunctions.Add("flinvcdffisk", "DROP function flinvcdffisk");

                dropFLFunctions.Add("flinvcdffoldednormal", "DROP function flinvcdffoldednormal");

                dropFLFunctions.Add("flinvcdfgamma", "DROP function flinvcdfgamma");

                dropFLFunctions.Add("flinvcdfgenlogistic", "DROP function flinvcdfgenlogistic");

                dropFLFunctions.Add("flinvcdfgumbel", "DROP function flinvcdfgumbel");

                dropFLFunctions.Add("flinvcdfhypsecant", "DROP function flinvcdfhypsecant");

                dropFLFunctions.Add("flinvcdfinvnormal", "DROP function flinvcdfinvnormal");

                dropFLFunctions.Add("flinvcdflaplace", "DROP function flinvcdflaplace");

                dropFLFunctions.Add("flinvcdflogistic", "DROP function flinvcdflogistic");

                dropFLFunctions.Add("flinvcdflognormal", "DROP function flinvcdflognormal");

                dropFLFunctions.Add("flinvcdfnormal", "DROP function flinvcdfnormal");

                dropFLFunctions.Add("flinvcdfmaxwell", "DROP function flinvcdfmaxwell");

                dropFLFunctions.Add("flinvcdfpareto", "DROP function flinvcdfpareto");

                dropFLFunctions.Add("flinvcdfpower", "DROP function flinvcdfpower");

                dropFLFunctions.Add("flinvcdfrayleigh", "DROP function flinvcdfrayleigh");

                dropFLFunctions.Add("flinvcdfreciprocal", "DROP function flinvcdfreciprocal");

                dropFLFunctions.Add("flinvcdfsemicircular", "DROP function flinvcdfsemicircular");

                dropFLFunctions.Add("flinvcdfstudentst", "DROP function flinvcdfstudentst");

                dropFLFunctions.Add("flinvcdftriangular", "DROP function flinvcdftriangular");

                dropFLFunctions.Add("flinvcdfuniform", "DROP function flinvcdfuniform");

                dropFLFunctions.Add("flinvcdfweibull", "DROP function flinvcdfweibull");

                //CrossTab
                dropFLFunctions.Add("FLCrossTab", "DROP FUNCTION FLCrossTab");

                //math
                dropFLFunctions.Add("flsin", "DROP FUNCTION flsin");

                dropFLFunctions.Add("flcos", "DROP FUNCTION flcos");

                dropFLFunctions.Add("fltan", "DROP FUNCTION fltan");

                dropFLFunctions.Add("flcosec", "DROP FUNCTION flcosec");

                dropFLFunctions.Add("flsec", "DROP FUNCTION flsec");

                dropFLFunctions.Add("flcotan", "drop function flcotan");

                dropFLFunctions.Add("flasin", "DROP FUNCTION flasin");

                dropFLFunctions.Add("flacos", "DROP FUNCTION flacos");

                dropFLFunctions.Add("flatan", "DROP FUNCTION flatan");

                dropFLFunctions.Add("flacosec", "DROP FUNCTION flacosec");

                dropFLFunctions.Add("flasec", "DROP FUNCTION flasec");

                dropFLFunctions.Add("flacotan", "DROP FUNCTION flacotan");

                dropFLFunctions.Add("flsinh", "DROP FUNCTION flsinh");

                dropFLFunctions.Add("flcosh", "DROP FUNCTION flcosh");

                dropFLFunctions.Add("fltanh", "DROP FUNCTION fltanh");

                dropFLFunctions.Add("flcosech", "DROP FUNCTION flcosech");

                dropFLFunctions.Add("flsech", "DROP FUNCTION flsech");

                dropFLFunctions.Add("flcotanh", "DROP FUNCTION flcotanh");

                dropFLFunctions.Add("flasinh", "DROP FUNCTION flasinh");

                dropFLFunctions.Add("flacosh", "DROP FUNCTION flacosh");

                dropFLFunctions.Add("flatanh", "DROP FUNCTION flatanh");

                dropFLFunctions.Add("flacosech", "DROP FUNCTION flacosech");

                dropFLFunctions.Add("flasech", "DROP FUNCTION flasech");

                dropFLFunctions.Add("flacotanh", "DROP FUNCTION flacotanh");

                dropFLFunctions.Add("flfact", "DROP FUNCTION flfact");

                dropFLFunctions.Add("flpermut", "DROP FUNCTION flpermut");

                dropFLFunctions.Add("flcombin", "DROP FUNCTION flcombin");

                dropFLFunctions.Add("flgcd", "DROP FUNCTION flgcd");

                dropFLFunctions.Add("fllcm", "DROP FUNCTION fllcm");

                dropFLFunctions.Add("flabs", "DROP FUNCTION flabs");

                dropFLFunctions.Add("flmod", "DROP FUNCTION flmod");

                dropFLFunctions.Add("flfloor", "DROP FUNCTION flfloor");

                dropFLFunctions.Add("flceiling", "DROP FUNCTION flceiling");

                dropFLFunctions.Add("fldegrees", "DROP FUNCTION fldegrees");

                dropFLFunctions.Add("flradians", "DROP FUNCTION flradians");

                dropFLFunctions.Add("flgammaln", "DROP FUNCTION flgammaln");

                dropFLFunctions.Add("fllinint", "DROP FUNCTION fllinint");

                dropFLFunctions.Add("flcsint", "DROP FUNCTION flcsint");

                //hypothesistesting
                dropFLFunctions.Add("flttest1s", "DROP FUNCTION flttest1s");

                dropFLFunctions.Add("flttest2s", "DROP FUNCTION flttest2s");

                dropFLFunctions.Add("flftest", "DROP FUNCTION flftest");

                dropFLFunctions.Add("flbintest", "DROP FUNCTION flbintest");

                dropFLFunctions.Add("flchisqtest", "DROP FUNCTION flchisqtest");

                dropFLFunctions.Add("flwsrtest", "DROP FUNCTION flwsrtest");

                dropFLFunctions.Add("flmwtest", "DROP FUNCTION flmwtest");

                dropFLFunctions.Add("fladtest", "DROP FUNCTION fladtest");

                dropFLFunctions.Add("flkstest1s", "DROP FUNCTION flkstest1s");

                dropFLFunctions.Add("flkstest2s", "DROP FUNCTION flkstest2s");

                //Namematching
                dropFLFunctions.Add("FLJaroWinklerDist", "DROP FUNCTION FLJaroWinklerDist");

                dropFLFunctions.Add("FLJaroDist", "DROP FUNCTION FLJaroDist");
            }
        }

        /// <summary>
        /// Builds the path by joining the application directory with the plugin folder and the DLL
        /// name. Example: fuzzydll FLMath.dll is looked up as
        /// &lt;appdir&gt;\datahub\lib\plugin\FLMath.dll. File.Exists returns false instead of
        /// throwing for a missing file, an invalid path or one the process cannot read, so every
        /// failure reads as "not installed".
        /// </summary>
        private static bool FuzzyDllExists(string fuzzydll)
        {
            string datahubpath = Quest.Toad.Util.Global.ApplicationDirectory;
            string fuzzyLogixFileCheck = string.Format("{0}\\{1}", FUZZY_DLL_PATH, fuzzydll);
            string filePath = Path.Combine(datahubpath, fuzzyLogixFileCheck);

            if (File.Exists(filePath))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks up the name in MySQL's mysql.func table, which lists the user-defined functions
        /// registered with CREATE FUNCTION. Returns true only when a row with a non-null name comes
        /// back. The name is embedded as a SQL literal, so backslashes and single quotes are
        /// doubled first; for example a'b becomes a''b. The command and reader are both disposed
        /// before the method returns, whether it returns normally or throws.
        /// </summary>
        private static bool CheckFuzzyLFunctions(Connection conn, string function)
        {
            StringBuilder sql = new StringBuilder("SELECT func.name FROM mysql.func func WHERE (func.name = '");
            sql.Append(function == null ? null : function.Replace("\\", "\\\\").Replace("'", "''"));
            sql.Append("')");
            using (IDbCommand command = conn.CreateCommand(sql.ToString()))
            using (IDataReader reader = command.ExecuteReader())
            {
                // Reading only the first row is enough; one registered entry means the function
                // already exists.
                if (reader.Read() && !reader.IsDBNull(0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs after the connection opens; the mapping is built here, as the inline note requires.
        /// The license flag is read again at this point. If it was off at construction, the CREATE
        /// dictionaries are empty and each LoadFuzzyLogix call does nothing beyond checking for its
        /// file.
        /// </summary>
        protected override void DoAfterConnect()
        {
            // ConnectOptions must be a LocalDBConnectMediator, or this cast throws
            // InvalidCastException; Capabilities and Parser repeat the same cast.
            if (((LocalDBConnectMediator)this.ConnectOptions).Heterogeneous)
                mapping = new HUBCrossQueryMapping(this); //must do here. done in the provider clenaning up is not done properly

            if (MapValidation.AnalyticsLicensed)
            {
                // Each call pairs a DLL file name with the dictionary whose statements name that
                // same DLL in SONAME; a mismatch would check for one file and load from another.
                LoadFuzzyLogix("FLBasicStats.dll", basicStats);
                LoadFuzzyLogix("FLMath.dll", math);
                LoadFuzzyLogix("FLSimUnivariate.dll", simUnivariate);
                LoadFuzzyLogix("FLDataMining.dll", dataMining);
                LoadFuzzyLogix("FLHoltWinter.dll", holtWinter);
                LoadFuzzyLogix("FLANOVA.dll", anova);
                LoadFuzzyLogix("FLCDFandINV.dll", cdf);
                LoadFuzzyLogix("FLCrossTab.dll", crossTab);
                LoadFuzzyLogix("FLHypoTest.dll", hypothesisTesting);
                LoadFuzzyLogix("FLNameMatching.dll", nameMatching);
            }
        }

        /// <summary>
        /// Does nothing when the DLL file is absent. Otherwise each function is created only if
        /// mysql.func does not list it yet, so repeated connects do not issue duplicate CREATE
        /// statements. Any exception, from the lookup or from a CREATE, is swallowed and ends the
        /// loop for this library only. DoAfterConnect still goes on to the remaining libraries. The
        /// dictionary is only read during the loop, so running statements while enumerating its
        /// keys does not disturb the enumeration.
        /// </summary>
        private void LoadFuzzyLogix(string dllName, Dictionary<string, string> functionList)
        {
            if (FuzzyDllExists(dllName))
            {
                try
                {
                    foreach (string key in functionList.Keys)
                    {
                        // Passes this connection, so the lookup runs on the same server the CREATE
                        // will target.
                        if (!CheckFuzzyLFunctions(this, key))
                        {
                            this.Execute(functionList[key]);
                        }
                    }
                }
                catch { }
            }
        }
        #endregion


        /// <summary>
        /// Reports execution as not read-only in every mode.
        /// </summary>
        protected override bool ExecutionReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Null unless DoAfterConnect ran on a heterogeneous connection.
        /// </summary>
        public HUBCrossQueryMapping Mappings
        {
            get { return mapping; }
        }

        /// <summary>
        /// Built anew from the current connect options on every access, so it reflects the
        /// mediator's Heterogeneous flag at call time. That flag feeds both the collections and the
        /// change-schema arguments, and every other argument is fixed. Many members below branch on
        /// Capabilities.Heterogeneous, and each such check allocates a new capabilities object.
        /// </summary>
        public override Quest.Toad.Db.ConnectionCapabilities Capabilities
        {
            get
            {
                LocalDBConnectMediator connectOpts = (LocalDBConnectMediator)this.ConnectOptions;
                return new Quest.Toad.Db.ConnectionCapabilities(
                    true, false, false, true, true, false, //execution aspects
                    false, false, false, false, //storage aspects
                    connectOpts.Heterogeneous, //collections
                    true, //has schemas
                    connectOpts.Heterogeneous //change schema
                    );
            }
        }

        /// <summary>
        /// Heterogeneous connections skip the base schema switch entirely, so the database argument
        /// has no effect for them.
        /// </summary>
        public override void ChangeSchema(System.Data.IDbConnection conn, string database)
        {
            if (this.Capabilities.Heterogeneous)
                return;
			
            base.ChangeSchema(conn, database);
        }

        /// <summary>
        /// Every access calls Shell.Init and builds a new shell and parser wrapper. Heterogeneous
        /// connections parse the query-extension dialect with data extensions enabled, and the
        /// others parse plain MySQL. The remaining settings are the same in both modes.
        /// </summary>
        public override IParser Parser
        {
            get
            {
                Quest.QP5.Shell.Init(Quest.QP5.MinMax.MinPositiveAll);
                QP5.Shell shell;
                LocalDBConnectMediator connectOpts = (LocalDBConnectMediator)this.ConnectOptions;
                if (connectOpts.Heterogeneous)
                {
                    shell = new Shell(QP5.Language.MySqlQueryExtensions); 
                    shell.SetLanguageExtensions(QP5.LanguageExtensions.DataExtensions); 
                }
                else
                    shell = new Shell(QP5.Language.MySQL);

                shell.SetParseInfoVersion(QP5.ParseInfoVersion.No40);
                // Bind parameters are written with a colon prefix, as in :name.
                shell.ParameterPrefix = ":";
                // A line is treated as a user batch command when its first non-blank character is
                // a colon, optionally preceded by the fixed keyword in the pattern in any letter
                // case. For example, "  :cmd" matches, while "select :x" does not, because its
                // first non-blank character is a letter.
                shell.UserBatchRegexp = @"^([ \t]*[tT][oO][aA][dD])?[ \t]*:.*$";
                return new Quest.Toad.Parser.ParserShell(shell);
            }
        }

        /// <summary>
        /// Overridden with an empty body, so no data source mapping check runs for this connection
        /// type.
        /// </summary>
        protected override void CheckForDatasourceMappings()
        {
            return;
        }

        /// <summary>
        /// A fresh translator on each access, rooted at TypeTrlPath.
        /// </summary>
        public override Quest.Toad.Trl.ITrl TypeTrl
        {
            get { return new LocalDBTypeListTrl(TypeTrlPath, this); }
        }

        /// <summary>
        /// Picks the translation scheme by mode: heterodb for cross queries, localdb otherwise.
        /// </summary>
        public override Quest.Toad.Trl.TrlScheme Scheme
        {
            get 
            {
                if (this.Capabilities.Heterogeneous)
                    return Quest.Toad.Trl.TrlScheme.SchemeHandler("heterodb");

                return Quest.Toad.Trl.TrlScheme.SchemeHandler("localdb");
            }
        }

        /// <summary>
        /// Appends DATABASE to TypeTrlPath to address the database list translator.
        /// </summary>
        public override Quest.Toad.Trl.ITrl SchemaTrl
        {
            get { return new Quest.Toad.LocalDB.Trl.LocalDBDatabaseListTrl(TypeTrlPath + "DATABASE", this); }
        }
        #region Toad Hub and Cross DB Queries

        /// <summary>
        /// Only heterogeneous connections change the chunk here, and all others go straight to the
        /// base. A comment chunk does not run on its own: its text is parked under
        /// PrecedingBlockComment, and the method returns without calling the base. The next SELECT
        /// puts that text in front of its mapped SQL and clears the key. Any other non-rejected
        /// chunk type just clears it, so a parked comment only reaches a SELECT that immediately
        /// follows it.
        /// </summary>
        public override void SpecialExecute(SpecialExecuteContext context)
        {
            if (this.Capabilities.Heterogeneous)
            {
                Connection target;
                switch (context.Chunk.ChunkType)
                {
                    case ChunkTypes.Delete:
                    case ChunkTypes.Insert:
                    case ChunkTypes.Update:
                        // Data changes are rejected because a cross query may span several mapped
                        // sources; all three chunk types are refused here.
                        throw new DatabaseException(Util.Global.GetString(typeof(LocalDBConnection), "Insert, update & delete statement not supported on cross query connection"), null, this, context.DbConnection);
                    // A second comment before any SELECT replaces the first, because the key is
                    // assigned, not appended.
                    case ChunkTypes.Comment:
                        context.ExtraProperties["PrecedingBlockComment"] = context.Sql;
                        context.Processing = SpecialExecuteContext.SpecialExecuteProcessing.ConvertToRunableComment;
                        return;
                    case ChunkTypes.Select:
                        {
                            // The chunk is marked for mapped-connection processing. MapStatement
                            // then returns the rewritten SQL and reports through target which
                            // connection should run it.
                            context.Processing = SpecialExecuteContext.SpecialExecuteProcessing.MappedConnection;
                            string mappedSQL = this.mapping.MapStatement(context.Chunk, out target);
                            if (context.ExtraProperties.ContainsKey("PrecedingBlockComment"))
                            {
                                mappedSQL = context.ExtraProperties["PrecedingBlockComment"] + " " + mappedSQL;
                                context.ExtraProperties.Remove("PrecedingBlockComment");
                            }
                            context.SetSql(mappedSQL);
                            // When MapStatement reports no target, the rewritten statement stays
                            // on this connection.
                            if (target != null) context.Connection = target;
                        }
                        break;
                    default:
                        // Other chunk types pass through unchanged, except that a parked comment
                        // is dropped so it cannot attach to a later SELECT.
                        context.ExtraProperties.Remove("PrecedingBlockComment");
                        break;
                }
            }
            // Reached by SELECT after rewriting, by the default case and by every chunk on a
            // non-heterogeneous connection. The comment case has already returned, and the
            // data-change cases have already thrown.
            base.SpecialExecute(context);
        }

        #region Explain Plan

        /// <summary>
        /// Created in the constructor and reused for every plan. GenerateExplainPlan fills it, and
        /// ExplainPlan, ExplainPlanDataSet and SaveExplainPlan read whatever the latest Explain
        /// call left in it.
        /// </summary>
        private LocalDBExplain localDBExplain;

        /// <summary>
        /// Static text from LocalDBExplain, shared by all instances and independent of the last
        /// plan.
        /// </summary>
        public override string ExplainPlanMetaData
        {
            get { return LocalDBExplain.ExplainPlanMetaData; }
        }

        /// <summary>
        /// Raw rows from the most recent explain run on this connection.
        /// </summary>
        public override DataTable ExplainPlanDataSet
        {
            get { return this.localDBExplain.RawDataTable; }
        }

        public override string ExplainPlan
        {
            get
            {
                return this.localDBExplain.DataSetAsExplainXML;
            }
        }

        /// <summary>
        /// Runs the explain for the statement on this connection and returns the helper's XML
        /// conversion. The results also stay in the helper for the other explain members.
        /// </summary>
        public override string GenerateExplainPlan(string aSql, string currentSchema, object[] paramaters)
        {
            this.localDBExplain.Explain(this, aSql, currentSchema, paramaters);

            return this.localDBExplain.ConvertToXML();
        }

        /// <summary>
        /// Static column definitions, the same for every plan.
        /// </summary>
        public override string ExplainPlanColDefs
        {
            get { return LocalDBExplain.ExplainPlanColDefs; }
        }

        /// <summary>
        /// Writes a document with root Save that holds, in this order, the current connection's
        /// options, the explained SQL, this connection's Type, the metadata, the column definitions
        /// and the plan XML under XPLAN. Text values go into CDATA sections, so SQL containing &lt;
        /// or &amp; needs no escaping.
        /// </summary>
        public override void SaveExplainPlan(string FileName)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement el = doc.CreateElement("Save");
            doc.AppendChild(el);

            // The options come from the global current connection, not from this instance, and are
            // skipped when none is set. They must be written before the other children: setting
            // InnerXml replaces every child of the root, so doing it later would erase the Sql,
            // Provider and other elements.
            if (Util.Global.CurrentConnection != null)
            {
                doc.DocumentElement.InnerXml = Util.Global.CurrentConnection.ConnectOptions.Xml;
            }

            XmlElement sqlElement = doc.CreateElement("Sql");
            el.AppendChild(sqlElement);
            XmlCDataSection cdata = doc.CreateCDataSection(this.localDBExplain.Sql);
            sqlElement.AppendChild(cdata);

            XmlElement providerElement = doc.CreateElement("Provider");
            el.AppendChild(providerElement);
            // Type identifies this connection's provider in the saved file.
            cdata = doc.CreateCDataSection(this.Type);
            providerElement.AppendChild(cdata);

            XmlElement metaDataElement = doc.CreateElement("MetaData");
            el.AppendChild(metaDataElement);
            cdata = doc.CreateCDataSection(this.ExplainPlanMetaData);
            metaDataElement.AppendChild(cdata);

            XmlElement colDefsElement = doc.CreateElement("ColDefs");
            el.AppendChild(colDefsElement);
            cdata = doc.CreateCDataSection(this.ExplainPlanColDefs);
            colDefsElement.AppendChild(cdata);

            XmlElement xplan = doc.CreateElement("XPLAN");
            // The plan is parsed into a separate document first, so it must be well-formed XML
            // with a single root. Malformed text throws XmlException here, before any file is
            // written.
            XmlDocument tempDoc = new XmlDocument();
            tempDoc.InnerXml = this.localDBExplain.DataSetAsExplainXML;
            xplan.InnerXml = tempDoc.OuterXml;
            el.AppendChild(xplan);

            // Save creates the file or overwrites an existing file of that name.
            doc.Save(FileName);
        }

        /// <summary>
        /// Takes no action, and the plan argument is ignored.
        /// </summary>
        public override void LoadExplainPlan(string plan)
        {
            return;
        }
       
        #endregion

        /// <summary>
        /// Applies only to heterogeneous connections, and only to exceptions not already wrapped as
        /// ProcessedExecutionException, so an exception that comes back through here is not wrapped
        /// twice. It also needs a DatabaseException with an inner exception; anything else falls
        /// through to the base. Error numbers 1305 and 1054 get extra guidance and a wrapper. Any
        /// other number is returned with its messages translated and no wrapper.
        /// </summary>
        public override Exception PreProcessException(Exception exc)
        {
            if (this.Capabilities.Heterogeneous && !(exc is ProcessedExecutionException))
            {
                Exception translated = null;
                DatabaseException dbException = exc as DatabaseException;
                if (dbException != null && dbException.InnerException != null)
                {
                    DatabaseException translatedDbException = null;
                    // The server error number selects the guidance: 1305 is treated as an
                    // unavailable function, and 1054 as a column reference problem.
                    switch (dbException.ErrorNumber)
                    {
                        case 1305:
                            translated = this.TranslateExceptionMessages(dbException);
                            // The new exception copies the error number, line and position, uses
                            // the translated inner message as its first placeholder, and keeps the
                            // inner exception's own inner exception as its cause.
                            // TranslateExceptionMessages must return an exception with a non-null
                            // InnerException, or reading its message throws.
                            translatedDbException = new DatabaseException(Quest.Toad.Util.Global.GetString(typeof(LocalDBConnection), "{0}. This function is not available for Cross-Connection queries. Please use an equivalent ANSI function. HELPTOPICKPATH/{1}", translated.InnerException.Message, "topic/topic.htm"), dbException.ErrorNumber, dbException.ErrorLine, dbException.ErrorPosition, this, dbException.InnerException.InnerException);
                            break;
                        case 1054:
                            translated = this.TranslateExceptionMessages(dbException);
                            translatedDbException = new DatabaseException(Util.Global.GetString(typeof(LocalDBConnection), "{0}. Make sure that the table is fully qualified, and that the defined table alias is also included in the column name. Check that column names are spelled correctly.", translated.InnerException.Message), dbException.ErrorNumber, dbException.ErrorLine, dbException.ErrorPosition, this, dbException.InnerException.InnerException);
                            break;
                        default:
                            // Leaves this method directly, so other error numbers skip the
                            // ProcessedExecutionException wrapper below.
                            return this.TranslateExceptionMessages(dbException);
                    }
                    // Both guided cases share this wrapper, whose outer message is a fixed title.
                    return new ProcessedExecutionException(Quest.Toad.Util.Global.GetString(typeof(LocalDBConnection), "Cross-Query Database Error"), this, translatedDbException);
                }
            }
            // Reached on non-heterogeneous connections, for exceptions that are already processed,
            // and for exceptions that are not DatabaseExceptions or lack an inner exception.
            return base.PreProcessException(exc);
        }

        /// <summary>
        /// Groups 1 and 2 capture a hashed database name, an underscore followed by 32 letters or
        /// digits, either bare or in backquotes. After a dot with optional spaces, groups 3 and 4
        /// capture the table name, bare or backquoted. Group 5 matches the word MySQL and group 6 a
        /// carriage return, and TranslateExceptionMessage depends on these positions.
        /// </summary>
        static Regex findNames = new Regex(@"(?:(?:(_[a-zA-Z0-9]{32})|`(_[a-zA-Z0-9]{32})`)\s*\.\s*(?:([^`'\s\.]+)|`([^`]+)`))|(MySQL)|(\r)");

        /// <summary>
        /// Copies the message piece by piece: text between matches is kept, MySQL is replaced by
        /// ExceptionConnectionTypeName, a carriage return is dropped, and a hashed pair becomes
        /// whatever ResolveHash returns. Example: "MySQL error\r\n" becomes "Cross Query error\n".
        /// Non-heterogeneous connections use the base translation.
        /// </summary>
        protected override string TranslateExceptionMessage(string message)
        {
            if (this.Capabilities.Heterogeneous)
            {
                StringBuilder sb = new StringBuilder();
                Match m = findNames.Match(message);
                // Position just after the previous match; everything from here up to the next
                // match is copied unchanged.
                int lastPos = 0;
                while (m.Success)
                {
                    if (m.Index != lastPos)
                    {
                        // Append with a start index and count copies the unmatched text since the
                        // previous match without making a substring.
                        sb.Append(message, lastPos, m.Index - lastPos);
                    }
                    lastPos = m.Index + m.Length;
                    // A match of the MySQL word alone; no name groups took part, so nothing is
                    // resolved.
                    if (m.Groups[5].Length > 0)
                    {
                        sb.Append(this.ExceptionConnectionTypeName());
                    }
                    else if (m.Groups[6].Length == 0)
                    {
                        // Whichever alternative matched, bare or backquoted, supplies the name.
                        // Success tells them apart because the other group did not take part in
                        // the match.
                        String dbName = (m.Groups[1].Success) ? m.Groups[1].Value : m.Groups[2].Value;
                        String tableName = (m.Groups[3].Success) ? m.Groups[3].Value : m.Groups[4].Value;
                        sb.Append(this.mapping.ResolveHash(dbName, tableName));
                    }
                    m = m.NextMatch();
                }
                // Copies any tail after the last match; a message with no matches comes back
                // unchanged.
                if (lastPos != message.Length)
                {
                    sb.Append(message, lastPos, message.Length - lastPos);
                }
                return sb.ToString();
            }
            return base.TranslateExceptionMessage(message);
        }

        /// <summary>
        /// Returns true in both modes.
        /// </summary>
        public override bool NeedsHashedTranslation()
        {
            return true;
        }

        /// <summary>
        /// Same pattern as findNames without the MySQL alternative, so the carriage return is in
        /// group 5. RemoveHashes relies on that index; inserting a group before it would make
        /// carriage returns resolve as names.
        /// </summary>
        static Regex findColNames = new Regex(@"(?:(?:(_[a-zA-Z0-9]{32})|`(_[a-zA-Z0-9]{32})`)\s*\.\s*(?:([^`'\s\.]+)|`([^`]+)`))|(\r)");
        /// <summary>
        /// Matches 32 letters or digits followed by a dot, at the start of the text or after a
        /// character that is not a letter or digit, so a 32-character run inside a longer word is
        /// never taken. Example: a caption made of such a prefix, a dot and "price" is reduced to
        /// "price".
        /// </summary>
        static Regex findHashColumn = new Regex(@"(?:^|(?<=[^a-zA-Z0-9]))([a-zA-Z0-9]{32}\.)");

        /// <summary>
        /// Unlike TranslateExceptionMessage, this runs in either mode and leaves the word MySQL
        /// unchanged. Hashed pairs are resolved through the mapping, and carriage returns are
        /// dropped. Text between and after matches is copied as is.
        /// </summary>
        public override string RemoveHashes(string message)
        {
            StringBuilder sb = new StringBuilder();
            Match m = findColNames.Match(message);
            int lastPos = 0;
            while (m.Success)
            {
                if (m.Index != lastPos)
                {
                    sb.Append(message, lastPos, m.Index - lastPos);
                }
                lastPos = m.Index + m.Length;
                // Group 5 is the carriage return. Those matches append nothing, so carriage
                // returns are removed, while hashed pairs are resolved.
                if (m.Groups[5].Length == 0) 
                {
                    String dbName = (m.Groups[1].Success) ? m.Groups[1].Value : m.Groups[2].Value;
                    String tableName = (m.Groups[3].Success) ? m.Groups[3].Value : m.Groups[4].Value;
                    sb.Append(this.mapping.ResolveHash(dbName, tableName));
                }
                m = m.NextMatch();
            }
            if (lastPos != message.Length)
            {
                sb.Append(message, lastPos, message.Length - lastPos);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Lets the base build the column first. In heterogeneous mode it then strips every
        /// hash-and-dot prefix from the caption, so result grids show readable column names.
        /// </summary>
        protected override FastData.FastColumn CreateTableColumn(IDataReader reader, DataRow schemaRow, int columnIndex, FastData.FastReadOptions options)
        {
            FastData.FastColumn col = base.CreateTableColumn(reader, schemaRow, columnIndex, options);
            if (this.Capabilities.Heterogeneous)
            {
                string cleaned = findHashColumn.Replace(col.Caption, "");
                // Assigns only when the replace changed something, leaving untouched captions as
                // they were.
                if (cleaned != col.Caption)
                {
                    col.Caption = cleaned;
                }
            }
            return col;
        }

        /// <summary>
        /// These names also replace the word MySQL in error text that TranslateExceptionMessage
        /// rewrites.
        /// </summary>
        protected override String ExceptionConnectionTypeName()
        {
            if (this.Capabilities.Heterogeneous)
            {
                return "Cross Query";
            }
            else
            {
                return "Local Storage";
            }
        }

        /// <summary>
        /// link is always set to empty. With an inner exception the result is "outer: inner", one
        /// level deep; otherwise it is just the outer message.
        /// </summary>
        public override String EnhanceDbErrorMessage(Exception exception, out String link)
        {
            link = String.Empty;
            if (exception.InnerException != null)
            {
                return string.Format("{0}: {1}", exception.Message, exception.InnerException.Message);
            }
            return exception.Message;
        }
        #endregion
    }
}
