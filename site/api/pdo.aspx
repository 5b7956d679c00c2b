<%@ Page Language="C#" AutoEventWireup="false" Inherits="NetCMS.API.PDO.PdoPage" %>
