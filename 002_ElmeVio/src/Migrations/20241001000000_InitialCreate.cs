/*
 * Builds the storage for notifications: one Notifications table keyed by a Guid Id, with a
 * non-unique index on PrinterSerialNumber. Down drops the table again. Every row carries the
 * common fields, including a required NotificationType string of at most 21 characters. The
 * nullable columns after it hold fields that only some notification kinds set.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ElmeVio.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Guid and DateTime values are stored as TEXT, and bool values as INTEGER. An
            // UpdateNotification fills NewVersion, OldVersion, Action, ComponentName and
            // UpdateType, which holds the enum's number. Other kinds leave these columns null.
            migrationBuilder.CreateTable(
                name: "Notifications",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreationDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletionDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    NotificationTitle = table.Column<string>(type: "TEXT", nullable: false),
                    NotificationMessage = table.Column<string>(type: "TEXT", nullable: false),
                    PrinterSerialNumber = table.Column<string>(type: "TEXT", nullable: true),
                    AccountEmail = table.Column<string>(type: "TEXT", nullable: true),
                    IsTiedToAccount = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsDismissed = table.Column<bool>(type: "INTEGER", nullable: false),
                    NotificationType = table.Column<string>(type: "TEXT", maxLength: 21, nullable: false),
                    Major = table.Column<int>(type: "INTEGER", nullable: true),
                    Minor = table.Column<int>(type: "INTEGER", nullable: true),
                    DeviceName = table.Column<string>(type: "TEXT", nullable: true),
                    NewVersion = table.Column<string>(type: "TEXT", nullable: true),
                    OldVersion = table.Column<string>(type: "TEXT", nullable: true),
                    Action = table.Column<string>(type: "TEXT", nullable: true),
                    Alternative = table.Column<string>(type: "TEXT", nullable: true),
                    ComponentName = table.Column<string>(type: "TEXT", nullable: true),
                    UpdateType = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // Id is the only key, so each notification needs its own Guid. PackageUpdater
                    // gives every new notification one from Guid.NewGuid.
                    table.PrimaryKey("PK_Notifications", x => x.Id);
                });

            // Speeds up lookups of one printer's notifications. Because it is not unique, a
            // printer can have many rows, and rows with a null serial number are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_Notifications_PrinterSerialNumber",
                table: "Notifications",
                column: "PrinterSerialNumber");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its key and index, and it deletes every stored
            // notification.
            migrationBuilder.DropTable(
                name: "Notifications");
        }
    }
}
