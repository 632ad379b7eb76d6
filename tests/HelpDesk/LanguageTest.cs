/*
 * Loads every embedded language label and fails the test with one line for each label whose Guid
 * repeats an earlier label's Guid. An assembly resolve handler is attached only while the labels
 * load. It lets two libraries load from ../lib relative to the working directory, and any other
 * unresolved assembly fails the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using NUnit.Framework;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk
{
    [TestFixture]
    public class LanguageTest
    {
        [Test]
        public void AllGuidsUniqueInEmbeddedLanguage()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += Resolve3rdPartyAssemblyHandler;
            IList<UniqueLabel> labels = new List<UniqueLabel>();
            // A ReflectionTypeLoadException prints each loader exception to the console, then
            // fails the test with the full exception text.
            try
            {
                labels = Language.GetEmbeddedLabels();
            }
            catch (ReflectionTypeLoadException ex)
            {
                foreach (Exception exSub in ex.LoaderExceptions)
                {
                    Console.WriteLine(exSub.Message);
                }

                Assert.Fail(ex.ToString());
            }
            finally
            {
                currentDomain.AssemblyResolve -= Resolve3rdPartyAssemblyHandler;
            }
            ISet<string> isetstrLabelGuids = new HashSet<string>();
            ISet<string> isetstrLabelsWithDuplicateGuids = new HashSet<string>();
            // The first label with a given Guid is kept and each later one is reported. For
            // example, three labels sharing a Guid yield two messages, or fewer if they also share
            // a default value, since the messages go into a set.
            foreach (UniqueLabel label in labels)
            {
                if (isetstrLabelGuids.Contains(label.Guid.ToString()))
                {
                    isetstrLabelsWithDuplicateGuids.Add(
                        string.Format(
                            "Duplicate guid value for label with default value: [{0}], and guid [{1}]",
                            label.DefaultValue,
                            label.Guid));
                }
                else
                {
                    isetstrLabelGuids.Add(label.Guid.ToString());
                }
            }

            if (isetstrLabelsWithDuplicateGuids.Count > 0)
            {
                string result = string.Empty;
                foreach (string strDuplicate in isetstrLabelsWithDuplicateGuids)
                {
                    result += strDuplicate + "\n";
                }

                Assert.Fail(
                    "There are duplicate GUID values in application. Every label GUID must be unique\n" + result);
            }
        }

        private static Assembly Resolve3rdPartyAssemblyHandler(object sender, ResolveEventArgs args)
        {
            // Name holds the full assembly name, so StartsWith matches on its leading simple name;
            // only a missing file is caught, and other load errors propagate.
            if (args.Name.StartsWith("UrlRewritingNet.UrlRewriter"))
            {
                try
                {
                    return Assembly.LoadFrom(Path.Combine("..", "lib", "UrlRewritingNet.UrlRewriter.dll"));
                }
                catch (FileNotFoundException ex)
                {
                    Assert.Fail(ex.ToString());
                }
            }

            if (args.Name.StartsWith("RssToolkit"))
            {
                try
                {
                    return Assembly.LoadFrom(Path.Combine("..", "lib", "RssToolkit.dll"));
                }
                catch (FileNotFoundException ex)
                {
                    Assert.Fail(ex.ToString());
                }
            }

            // Assert.Fail throws, so the null return is not reached.
            Assert.Fail("Type [" + args.Name + "] cannot be loaded. Please load it's assembly in assembly handler.");
            return null;
        }
    }
}
