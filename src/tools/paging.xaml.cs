using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SolmeRo.tools {
   
    /// <summary>
    /// Paging.xaml 的交互逻辑
    /// </summary>
    public partial class Paging : UserControl {
        /// <summary>
        /// BtnList is built here as well as in OnLoaded, because a Paging inside a collapsed
        /// Expander is not loaded until the Expander opens, and showPages may come before that.
        /// </summary>
        public Paging() {
            InitializeComponent();
            OnLoaded(this, null);
        }

        //当前页改变的委托
        public delegate void CurrentPageChangeHandler(int currentPage);

        //当前页改变的事件
        public event CurrentPageChangeHandler CurrentPageChange;

        //属性变量
        private int _totalPage = 0;
        private int _currentPage = 0;

        //按钮列表
        private List<Button> BtnList = null;

        /// <summary>
        /// 控件加载时执行的操作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLoaded(object sender,RoutedEventArgs e) {
            BtnList = new List<Button>();
            BtnList.Add(Page_1Btn);
            BtnList.Add(Page_2Btn);
            BtnList.Add(Page_3Btn);
            BtnList.Add(Page_4Btn);
            BtnList.Add(Page_5Btn);
        }

        /// <summary>
        /// 跳到某页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PageHref(object sender,RoutedEventArgs e) {
            //获取点击的页号
            var btn = sender as Button;
            // The button's current label is the page number it stands for, since DisplayPaging
            // rewrites the labels when the window shifts.
            int currentPage = int.Parse(btn.Content.ToString());
            _currentPage = currentPage;

            DisplayPaging();
        }
        /// <summary>
        /// 转到下一页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NextPage(object sender,RoutedEventArgs e) {
            // Next and previous stop at the range 1 to _totalPage.
            if(_currentPage < _totalPage) {
                _currentPage++;

                DisplayPaging();
            }
        }

        /// <summary>
        /// 转到上一页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PrevPage(object sender,RoutedEventArgs e) {
            if(_currentPage > 1) {
                _currentPage--;

                DisplayPaging();
            }
        }

        /// <summary>
        /// 转到指定页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AppointHref(object sender,RoutedEventArgs e) {

            //正则用与匹配数字
            Regex regInput = new Regex("^(-?\\d+)(\\.\\d+)?$");
            string str = PageTBox.Text;

            //为整数时将此数赋给_currentPage
            int currentPage;
            // The regex also accepts decimals and negatives, but int.TryParse rejects decimals, so
            // only whole numbers move the page; other input just redraws the current page.
            if(regInput.IsMatch(str) && int.TryParse(str, out currentPage)) {
                _currentPage = currentPage;

                //小于1或大于总页数时，赋上对应的1或总页数值。
                if(currentPage < 1)
                    _currentPage = 1;
                // Out-of-range input is clamped, e.g. 0 becomes 1 and 12 with 8 total pages
                // becomes 8.
                if(currentPage > _totalPage)
                    _currentPage = _totalPage;
            }

            DisplayPaging();
        }

        /// <summary>
        /// 分页功能实现方法
        /// </summary>
        private void DisplayPaging() {
            //第一页时不能向上翻页
            if(_currentPage == 1) {
                Page_1Btn.IsEnabled = false;
                PrevPageBtn.IsEnabled = false;
            }
            else {
                Page_1Btn.IsEnabled = true;
                PrevPageBtn.IsEnabled = true;
            }

            //最后一页时不能向下翻页
            if(_currentPage == _totalPage) {
                Page_5Btn.IsEnabled = false;
                NextPageBtn.IsEnabled = false;
            }
            else {
                Page_5Btn.IsEnabled = true;
                NextPageBtn.IsEnabled = true;
            }

            int PageCount = 5;//显示按钮的数量
            int beginPage = 1;

            //总页数小于按钮数与总页数相等否则对应修改页码按钮及个数
            if(_totalPage < PageCount) {
                // With fewer than five pages, only that many buttons get labels and the rest are
                // collapsed.
                PageCount = _totalPage;

                //将多余页码按钮屏蔽
                for(int i = 5; i > _totalPage; i--) {
                    var btn = BtnList[i - 1];
                    btn.Visibility = Visibility.Collapsed;
                }
				// 显示可用的按钮
				for (int i = 0; i < _totalPage; i++) {
					var btn = BtnList[i];
					btn.Visibility = Visibility.Visible;
				}
            }
            else {
                // Buttons may have been collapsed by an earlier small total.
                foreach (Button btn in BtnList)
                    btn.Visibility = Visibility.Visible;
                //当前页大于2时要向左偏移
                if(_currentPage - 2 > 1) {
                    // The five buttons centre on the current page, e.g. page 6 of 20 shows 4 to 8.
                    beginPage = _currentPage - 2;
                    //当前页在末尾两页时保证页面一直停留在最后5页
                    if(_currentPage + 2 > _totalPage)
                        beginPage = _totalPage - 5 + 1;
                }
                else {
                    beginPage = 1;//当前页小于或等于2显示起始页
                }
            }

            //修改页码按钮的页码数显示
            for(int i = 0; i < PageCount; i++) {
                Button btn = BtnList[i];
                btn.Content = (beginPage + i).ToString();
                btn.IsEnabled = true;
                //当前页则按钮不可点击
                if(beginPage + i == _currentPage) {
                    // The current page's button is disabled so it reads as selected.
                    btn.IsEnabled = false;
                }
            }

            //上方显示信息修改
            PageDetail.Content = Lang.GetDynamicString("strPage") + " " + _currentPage + "/" + Lang.GetDynamicString("strTotal") + " " + _totalPage+" "+Lang.GetDynamicString("strPage");

            //调用外界方法
            if(CurrentPageChange != null)
                CurrentPageChange(_currentPage);
        }
        /// <summary>
        /// 展示分页的外部接口
		/// </summary>
		/// <param name="totalPage"></param>
		/// <param name="currentPage"></param>
        public void showPages(int totalPage, int currentPage) {
            _totalPage = totalPage;
            _currentPage = currentPage;

            DisplayPaging();
        }
    }
}
