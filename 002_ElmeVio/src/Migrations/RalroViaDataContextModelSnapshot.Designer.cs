using System;
using ElmeVio.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace ElmeVio.Migrations
{
    [DbContext(typeof(RalroViaDataContext))]
    internal class RalroViaDataContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            modelBuilder.Entity("ElmeVio.Notifications.NotificationBase", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AccountEmail")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreationDateTime")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DeletionDateTime")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDismissed")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsTiedToAccount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NotificationMessage")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("NotificationTitle")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("NotificationType")
                        .IsRequired()
                        .HasMaxLength(21)
                        .HasColumnType("TEXT");

                    b.Property<string>("PrinterSerialNumber")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("PrinterSerialNumber");

                    b.ToTable("Notifications");

                    b.HasDiscriminator<string>("NotificationType").HasValue("NotificationBase");

                    b.UseTphMappingStrategy();
                });

            modelBuilder.Entity("ElmeVio.Notifications.ErrorNotification", b =>
                {
                    b.HasBaseType("ElmeVio.Notifications.NotificationBase");

                    b.Property<string>("DeviceName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Major")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Minor")
                        .HasColumnType("INTEGER");

                    b.HasDiscriminator().HasValue("ErrorNotification");
                });

            modelBuilder.Entity("ElmeVio.Notifications.PromptNotification", b =>
                {
                    b.HasBaseType("ElmeVio.Notifications.NotificationBase");

                    b.HasDiscriminator().HasValue("PromptNotification");
                });

            modelBuilder.Entity("ElmeVio.Notifications.UpdateNotification", b =>
                {
                    b.HasBaseType("ElmeVio.Notifications.NotificationBase");

                    b.Property<string>("Action")
                        .HasColumnType("TEXT");

                    b.Property<string>("Alternative")
                        .HasColumnType("TEXT");

                    b.Property<string>("ComponentName")
                        .HasColumnType("TEXT");

                    b.Property<string>("NewVersion")
                        .HasColumnType("TEXT");

                    b.Property<string>("OldVersion")
                        .HasColumnType("TEXT");

                    b.Property<int>("UpdateType")
                        .HasColumnType("INTEGER");

                    b.HasDiscriminator().HasValue("UpdateNotification");
                });
#pragma warning restore 612, 618
        }
    }
}
