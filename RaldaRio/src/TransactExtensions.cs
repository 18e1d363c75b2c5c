/*
 * Flattens SDK reply objects into lists of CommandParameter by reflection. Each public instance
 * field of the reply type becomes one parameter whose value is the field name and value joined by
 * '|', all under one fixed parameter id. Fields whose type name begins with "Dictionary" are left
 * out. Reflection does not guarantee field order, so callers should match entries by name rather
 * than by position.
 */
using System.Collections.Generic;
using RaldaRio.Commands;
using static TaldeTo.Transact;
using static TaldeTo.Images;
using System;
using System.Reflection;
using RBA_SDK;

namespace RaldaRio
{
    public static class TransactExtensions
    {
        /// <summary>
        /// Every parameter built here carries this same id, so the field name has to travel inside
        /// the value text.
        /// </summary>
        private const PARAMETER_ID ReplyFieldParameterId = (PARAMETER_ID)(-100);

        public static List<CommandParameter> ToCommandParameter(this GetSurchargeReply reply)
        {
            List<CommandParameter> Results = new List<CommandParameter>();
            // Only public instance fields are read; properties and static fields never appear in
            // the result.
            FieldInfo[] fi = typeof(GetSurchargeReply).GetFields(BindingFlags.Instance |
                            BindingFlags.Public);
            foreach (var fieldInfo in fi)
            {
                // A generic Dictionary's type name is "Dictionary`2", so the prefix test catches
                // it; other collections are still formatted, yielding their type name.
                if (fieldInfo.FieldType.Name.StartsWith("Dictionary")) continue;
                // A field Amount holding 12.50 gives "Amount|12.50"; a null field gives "Amount|",
                // because interpolation writes null as empty text.
                Results.Add(new CommandParameter { ParameterId = ReplyFieldParameterId, Value = $"{fieldInfo.Name}|{fieldInfo.GetValue(reply)}" });
            }
            return Results;
        }

        /// <summary>
        /// Same conversion as for GetSurchargeReply, over GetHealthCardReply's fields.
        /// </summary>
        public static List<CommandParameter> ToCommandParameter(this GetHealthCardReply reply)
        {
            List<CommandParameter> Results = new List<CommandParameter>();
            FieldInfo[] fi = typeof(GetHealthCardReply).GetFields(BindingFlags.Instance |
                            BindingFlags.Public);
            foreach (var fieldInfo in fi)
            {
                if (fieldInfo.FieldType.Name.StartsWith("Dictionary")) continue;
                Results.Add(new CommandParameter { ParameterId = ReplyFieldParameterId, Value = $"{fieldInfo.Name}|{fieldInfo.GetValue(reply)}" });
            }
            return Results;
        }
        
        /// <summary>
        /// Same conversion, over ProcessTransactionReply's fields.
        /// </summary>
        public static List<CommandParameter> ToCommandParameter(this ProcessTransactionReply reply)
        {
            List<CommandParameter> Results = new List<CommandParameter>();
            FieldInfo[] fi = typeof(ProcessTransactionReply).GetFields(BindingFlags.Instance |
                            BindingFlags.Public);
            foreach (var fieldInfo in fi)
            {
                if (fieldInfo.FieldType.Name.StartsWith("Dictionary")) continue;
                Results.Add(new CommandParameter { ParameterId = ReplyFieldParameterId, Value = $"{fieldInfo.Name}|{fieldInfo.GetValue(reply)}" });
            }
            return Results;
        }
        
        /// <summary>
        /// Same conversion, over ProcessTransactionCompletionReply's fields.
        /// </summary>
        public static List<CommandParameter> ToCommandParameter(this ProcessTransactionCompletionReply reply)
        {
            List<CommandParameter> Results = new List<CommandParameter>();
            FieldInfo[] fi = typeof(ProcessTransactionCompletionReply).GetFields(BindingFlags.Instance |
                            BindingFlags.Public);
            foreach (var fieldInfo in fi)
            {
                if (fieldInfo.FieldType.Name.StartsWith("Dictionary")) continue;
                Results.Add(new CommandParameter { ParameterId = ReplyFieldParameterId, Value = $"{fieldInfo.Name}|{fieldInfo.GetValue(reply)}" });
            }
            return Results;
        }
        
        /// <summary>
        /// Same conversion, over UploadSignatureReply's fields; a reply with no public fields
        /// yields an empty list.
        /// </summary>
        public static List<CommandParameter> ToCommandParameter(this UploadSignatureReply reply)
        {
            List<CommandParameter> Results = new List<CommandParameter>();
            FieldInfo[] fi = typeof(UploadSignatureReply).GetFields(BindingFlags.Instance |
                            BindingFlags.Public);
            foreach (var fieldInfo in fi)
            {
                if (fieldInfo.FieldType.Name.StartsWith("Dictionary")) continue;
                Results.Add(new CommandParameter { ParameterId = ReplyFieldParameterId, Value = $"{fieldInfo.Name}|{fieldInfo.GetValue(reply)}" });
            }
            return Results;
        }
    }
}
