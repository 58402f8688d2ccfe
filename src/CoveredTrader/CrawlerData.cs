/*
 * Loads a rate table page in headless Chrome and returns the trimmed text of every table cell,
 * without blocking the awaiting caller. Errors go to coveredMethod.MdcProcess, and the caller then
 * gets whatever cells were collected, usually none.
 */
using static CoveredTrader.CoveredTrader;
namespace CoveredTrader
{
    using OpenQA.Selenium.Chrome;
    using OpenQA.Selenium.Support.UI;
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using OpenQA.Selenium;
    using System.Threading.Tasks;
    using HtmlAgilityPack;

    class CrawlerData
    {
        // A relative RatePath is a page beside the program.
        private static string ratePath = new Uri(new Uri(System.IO.Path.GetDirectoryName(typeof(CrawlerData).Assembly.Location) + "/"), ConfigurationManager.AppSettings.Get("RatePath")).AbsoluteUri;
        /// <summary>
        /// Cells come back as one flat list in document order, row after row, so a caller must know
        /// the column count to split rows; e.g. a table of 2 rows and 3 columns yields six strings.
        /// </summary>
        public static async Task<List<string>> CrawlerRate()
        {
            // 異步執行爬蟲方法
            return await Task.Run(() =>
            {
                List<string> cntList = new List<string>();  
                try
                {
                    ChromeDriverService service = ChromeDriverService.CreateDefaultService();
                    service.HideCommandPromptWindow = true;
                    ChromeOptions options = new ChromeOptions();
                    options.AddArgument("--headless");

                    using (ChromeDriver driver = new ChromeDriver(service, options))
                    {
                        driver.Navigate().GoToUrl(ratePath);

                        // 等待元素加载完成
                        WebDriverWait wait = new WebDriverWait(driver, TimeSpan.FromSeconds(10));
                        // Waits up to 10 seconds for a tbody. If none appears, the timeout
                        // exception reaches the catch below and the list stays empty.
                        wait.Until(drv => drv.FindElement(By.XPath("//tbody")));

                        HtmlDocument htmlDoc = new HtmlDocument();
                        // The page source is read from the browser, so cells filled in by page
                        // scripts are included.
                        htmlDoc.LoadHtml(driver.PageSource);

                        // 使用 XPath 查询来选择 <tbody> 元素内的所有 <td> 元素，并提取它们的文本内容
                        HtmlNodeCollection tdNodes = htmlDoc.DocumentNode.SelectNodes("//tbody/tr/td");
                        if (tdNodes != null)
                        {
                            foreach (var td in tdNodes)
                            {
                                cntList.Add(td.InnerText.Trim());
                            }
                        }
                        driver.Quit();
                    }
                }
                catch (Exception ex)
                {
                    coveredMethod.MdcProcess(ex.Message);
                }

                return cntList;
            });
        }

    }
}
