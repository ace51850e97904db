<%@ Page Language="C#" AutoEventWireup="true" Inherits="Base_FileUpload_ImportExcel" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>导入Excel</title>
    <link rel="stylesheet" href="/node_modules/gasparesganga-jquery-message-box/dist/messagebox.min.css" />
    <script src="/node_modules/jquery/dist/jquery.min.js"></script>
    <script src="/node_modules/gasparesganga-jquery-message-box/dist/messagebox.min.js"></script>
    <script>
        //1 选择文件；2 导入完成
        function stepNext(n) {
            $("#step1").toggle(n == 1);
            $("#step2").toggle(n == 2);
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <div id="step1">
            <asp:FileUpload ID="FileUpload1" runat="server" />
            <asp:Button ID="Button1" runat="server" Text="导入（服务器读取）" OnClick="Button1_Click" />
            <asp:Button ID="Button2" runat="server" Text="导入（页面读取）" OnClick="uploadExcel" />
            <asp:Button ID="Button3" runat="server" Text="导入并记录日志" OnClick="uploadExcel1" />
        </div>
        <div id="step2" style="display: none">导入完成</div>
    </form>
</body>
</html>
