<%@ Page Language="C#" Inherits="EvnoLix.EditorUtilityPage" %>
<!DOCTYPE html>
<html>
<head><title>[[Upload]]</title></head>
<body>
    <p id="upload">[[Upload]]</p>
    <p id="missing">[[NoSuchKey]]</p>
</body>
</html>
